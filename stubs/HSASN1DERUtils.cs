// Stand-in for the maker's HSASN1DERUtils library, which is not available here: DER TLV
// reading and writing with one-byte tags and short or long lengths, written from the calls
// that HSPIVCIVUtils makes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HSASN1DERUtils
{
    public enum ASN1ReturnCode
    {
        NO_ERROR = 0,
        ERR_OK = NO_ERROR,
        ERR_INVALID_ARGUMENT,
        ERR_DATA_TRUNCATED,
        ERR_LENGTH_FORMAT,
        ERR_BUFFER_TOO_SMALL
    }

    public enum ASN1TYPE : byte
    {
        INTEGER = 0x02,
        SEQUENCE = 0x30
    }

    public class ASN1DERException : Exception
    {
        public ASN1DERException(string message, ASN1ReturnCode returnCode) : base(message)
        {
            ReturnCode = returnCode;
        }

        public ASN1ReturnCode ReturnCode { get; }
    }

    public static class ASN1Utilities
    {
        /// <summary>
        /// Parses the entry at offset next of data. next is set to the offset just after it.
        /// </summary>
        public static ASN1ReturnCode ExtractDERTLVEntry(byte[] data, int length, ref KeyValuePair<byte, byte[]> entry, ref int next)
        {
            return ReadEntry(data, next, length, ref entry, ref next);
        }

        /// <summary>
        /// Parses the first length bytes of data as a run of entries and returns all of them in
        /// order. entries is left as it was when the bytes don't parse.
        /// </summary>
        public static ASN1ReturnCode ExtractDERTLVEntries(byte[] data, int length, ref List<KeyValuePair<byte, byte[]>> entries)
        {
            List<KeyValuePair<byte, byte[]>> found = new List<KeyValuePair<byte, byte[]>>();
            int offset = 0;
            while (offset < length)
            {
                KeyValuePair<byte, byte[]> entry = new KeyValuePair<byte, byte[]>();
                ASN1ReturnCode rc = ReadEntry(data, offset, length, ref entry, ref offset);
                if (rc != ASN1ReturnCode.NO_ERROR)
                {
                    return rc;
                }
                found.Add(entry);
            }
            entries = found;
            return ASN1ReturnCode.NO_ERROR;
        }

        /// <summary>
        /// Writes the DER length octets of length into buffer. room comes in as the space in
        /// buffer and goes out as the number of octets written.
        /// </summary>
        public static ASN1ReturnCode MakeDERTLVLength(int length, ref byte[] buffer, ref int room)
        {
            byte[] octets = EncodeLength(length);
            if (buffer == null || octets.Length > room || octets.Length > buffer.Length)
            {
                return ASN1ReturnCode.ERR_BUFFER_TOO_SMALL;
            }
            Array.Copy(octets, buffer, octets.Length);
            room = octets.Length;
            return ASN1ReturnCode.NO_ERROR;
        }

        internal static byte[] EncodeLength(int length)
        {
            if (length < 0x80)
            {
                return new byte[] { (byte)length };
            }
            byte[] value = BitConverter.GetBytes(length).Reverse().SkipWhile(b => b == 0).ToArray();
            return new byte[] { (byte)(0x80 | value.Length) }.Concat(value).ToArray();
        }

        private static ASN1ReturnCode ReadEntry(byte[] data, int offset, int end, ref KeyValuePair<byte, byte[]> entry, ref int next)
        {
            if (data == null || end > data.Length)
            {
                return ASN1ReturnCode.ERR_INVALID_ARGUMENT;
            }
            if (offset + 2 > end)
            {
                return ASN1ReturnCode.ERR_DATA_TRUNCATED;
            }

            int header = 2;
            long length = data[offset + 1];
            if (length >= 0x80)
            {
                int count = (int)length & 0x7F;
                if (count == 0 || count > 4)
                {
                    return ASN1ReturnCode.ERR_LENGTH_FORMAT;
                }
                if (offset + 2 + count > end)
                {
                    return ASN1ReturnCode.ERR_DATA_TRUNCATED;
                }
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | data[offset + 2 + i];
                }
                header += count;
            }
            if (offset + header + length > end)
            {
                return ASN1ReturnCode.ERR_DATA_TRUNCATED;
            }

            byte[] value = new byte[length];
            Array.Copy(data, offset + header, value, 0, length);
            entry = new KeyValuePair<byte, byte[]>(data[offset], value);
            next = offset + header + (int)length;
            return ASN1ReturnCode.NO_ERROR;
        }
    }

    public static class ASN1Encoder
    {
        /// <summary>
        /// tag, the DER length of length, then the first length bytes of value.
        /// </summary>
        public static ASN1ReturnCode CreateTLVEntry(byte tag, int length, byte[] value, ref byte[] outTLV, ref int outLength)
        {
            if (length < 0 || (length > 0 && (value == null || value.Length < length)))
            {
                return ASN1ReturnCode.ERR_INVALID_ARGUMENT;
            }
            byte[] lengthOctets = ASN1Utilities.EncodeLength(length);
            byte[] tlv = new byte[1 + lengthOctets.Length + length];
            tlv[0] = tag;
            Array.Copy(lengthOctets, 0, tlv, 1, lengthOctets.Length);
            if (length > 0)
            {
                Array.Copy(value, 0, tlv, 1 + lengthOctets.Length, length);
            }
            outTLV = tlv;
            outLength = tlv.Length;
            return ASN1ReturnCode.NO_ERROR;
        }

        /// <summary>
        /// A universal TLV. An INTEGER's bytes are an unsigned big-endian number, so 0x00 is put
        /// in front when the top bit is set.
        /// </summary>
        public static ASN1ReturnCode CreateDERTLVEntry(ASN1TYPE type, int length, byte[] value, ref byte[] outTLV, ref int outLength)
        {
            if (type == ASN1TYPE.INTEGER && length > 0 && value != null && value.Length >= length && (value[0] & 0x80) != 0)
            {
                value = new byte[] { 0x00 }.Concat(value.Take(length)).ToArray();
                length++;
            }
            return CreateTLVEntry((byte)type, length, value, ref outTLV, ref outLength);
        }

        /// <summary>
        /// Appends one TLV to the SEQUENCE in sequence, starting one when sequence is null.
        /// </summary>
        public static ASN1ReturnCode AddDERTLVToSequence(byte[] tlv, int tlvLength, ref byte[] sequence, ref int sequenceLength)
        {
            if (tlv == null || tlvLength <= 0 || tlv.Length < tlvLength)
            {
                return ASN1ReturnCode.ERR_INVALID_ARGUMENT;
            }

            byte[] content = new byte[0];
            if (sequence != null)
            {
                KeyValuePair<byte, byte[]> current = new KeyValuePair<byte, byte[]>();
                int next = 0;
                ASN1ReturnCode rc = ASN1Utilities.ExtractDERTLVEntry(sequence, sequenceLength, ref current, ref next);
                if (rc != ASN1ReturnCode.NO_ERROR)
                {
                    return rc;
                }
                content = current.Value;
            }

            content = content.Concat(tlv.Take(tlvLength)).ToArray();
            return CreateTLVEntry((byte)ASN1TYPE.SEQUENCE, content.Length, content, ref sequence, ref sequenceLength);
        }
    }
}

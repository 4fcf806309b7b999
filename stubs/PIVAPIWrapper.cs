// Stand-in for the maker's HSPIVAPIWrapper.PIVAPIWrapper, which drives the PIVAPI middleware and
// a real card: neither is available here. This is a simulated PIV card in one of a set of
// readers that its creator names. It does the card's work for real on what it is given: it
// makes RSA keys in the PIV key slots and does raw RSA private-key operations with them.
using HSASN1DERUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace HSPIVAPIWrapper
{
    public class PIVAPIWrapper : IPIVAPIWrapper
    {
        private static readonly byte[] _pivApplicationID = { 0xA0, 0x00, 0x00, 0x03, 0x08, 0x00, 0x00, 0x10, 0x00, 0x01, 0x00 };

        private readonly List<string> _readers;
        private readonly HashSet<uint> _handles = new HashSet<uint>();
        private readonly Dictionary<PIVKeyType, RSAParameters> _keys = new Dictionary<PIVKeyType, RSAParameters>();
        private uint _lastHandle;

        public PIVAPIWrapper(params string[] readerNames)
        {
            _readers = readerNames.ToList();
        }

        public PIVAPIReturnCode Connect(bool sharedConnection, PIVConnectionDescriptionTags labelTag, byte[] label,
            PIVConnectionDescriptionTags userDataTag, byte[] userData,
            ref byte[] descriptions, ref uint descriptionsLength, out uint cardHandle)
        {
            cardHandle = 0;
            if (label == null)
            {
                // Each name ends with 0x00 and the list with one more; no readers, no bytes.
                byte[] names = Encoding.ASCII.GetBytes(string.Concat(_readers.Select(r => r + "\0")) + (_readers.Count > 0 ? "\0" : ""));
                PIVAPIReturnCode ret = Answer(names, ref descriptions, ref descriptionsLength);
                if (ret != PIVAPIReturnCode.CRYPT_OK)
                {
                    return ret;
                }
            }
            else if (!_readers.Contains(Encoding.ASCII.GetString(label)))
            {
                return PIVAPIReturnCode.CRYPT_ERROR_NOT_FOUND;
            }

            cardHandle = ++_lastHandle;
            _handles.Add(cardHandle);
            return PIVAPIReturnCode.CRYPT_OK;
        }

        public PIVAPIReturnCode SelectCardApplication(uint cardHandle, byte[] applicationID, uint applicationIDLength,
            ref byte[] response, ref uint responseLength)
        {
            if (!_handles.Contains(cardHandle))
            {
                return PIVAPIReturnCode.PIV_SCARD_E_INVALID_HANDLE;
            }
            if (applicationID == null || !applicationID.Take((int)applicationIDLength).SequenceEqual(_pivApplicationID))
            {
                return PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND;
            }

            // The application property template, 61 { 4F AID }.
            byte[] aid = null, template = null;
            int aidLength = 0, templateLength = 0;
            ASN1Encoder.CreateTLVEntry(0x4F, _pivApplicationID.Length, _pivApplicationID, ref aid, ref aidLength);
            ASN1Encoder.CreateTLVEntry(0x61, aidLength, aid, ref template, ref templateLength);
            return Answer(template, ref response, ref responseLength);
        }

        /// <summary>
        /// Makes an RSA key of the size algoId gives in the keyType slot, replacing any key there,
        /// and hands back its PIV public key object, 7F 49 { 81 modulus, 82 exponent }.
        /// </summary>
        public PIVAPIReturnCode GenerateKeyPair(uint cardHandle, AlgoId algoId, PIVKeyType keyType, out byte[] publicKey)
        {
            publicKey = null;
            if (!_handles.Contains(cardHandle))
            {
                return PIVAPIReturnCode.PIV_SCARD_E_INVALID_HANDLE;
            }
            int keyBits = KeyBits(algoId);
            if (keyBits == 0)
            {
                return PIVAPIReturnCode.CRYPT_NOT_SUPPORTED;
            }

            RSAParameters key;
            using (RSA rsa = RSA.Create(keyBits))
            {
                key = rsa.ExportParameters(true);
            }
            _keys[keyType] = key;
            byte[] modulus = null, exponent = null, keyObject = null;
            int modulusLength = 0, exponentLength = 0, keyObjectLength = 0;
            ASN1Encoder.CreateTLVEntry(0x81, key.Modulus.Length, key.Modulus, ref modulus, ref modulusLength);
            ASN1Encoder.CreateTLVEntry(0x82, key.Exponent.Length, key.Exponent, ref exponent, ref exponentLength);
            byte[] content = modulus.Concat(exponent).ToArray();
            ASN1Encoder.CreateTLVEntry(0x49, content.Length, content, ref keyObject, ref keyObjectLength);
            publicKey = new byte[] { 0x7F }.Concat(keyObject).ToArray();
            return PIVAPIReturnCode.CRYPT_OK;
        }

        /// <summary>
        /// GENERAL AUTHENTICATE: data is 7C { 82 00, 81 block }. The raw RSA private-key
        /// operation on the block with the keyType slot's key is answered as 7C { 82 result }.
        /// </summary>
        public virtual PIVAPIReturnCode Crypt(uint cardHandle, AlgoId algoId, PIVKeyType keyType, byte[] data, uint dataLength,
            ref byte[] buffer, ref uint bufferLength)
        {
            if (!_handles.Contains(cardHandle))
            {
                return PIVAPIReturnCode.PIV_SCARD_E_INVALID_HANDLE;
            }
            if (!_keys.TryGetValue(keyType, out RSAParameters key))
            {
                return PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND;
            }
            if (KeyBits(algoId) != key.Modulus.Length * 8)
            {
                return PIVAPIReturnCode.CRYPT_PARAM_ERROR;
            }

            KeyValuePair<byte, byte[]> template = new KeyValuePair<byte, byte[]>();
            List<KeyValuePair<byte, byte[]>> entries = null;
            int next = 0;
            if (ASN1Utilities.ExtractDERTLVEntry(data, (int)dataLength, ref template, ref next) != ASN1ReturnCode.NO_ERROR
                || template.Key != 0x7C
                || ASN1Utilities.ExtractDERTLVEntries(template.Value, template.Value.Length, ref entries) != ASN1ReturnCode.NO_ERROR)
            {
                return PIVAPIReturnCode.PIV_DATA_FORMAT_ERROR;
            }
            byte[] block = entries.FirstOrDefault(e => e.Key == 0x81).Value;
            if (block == null || block.Length != key.Modulus.Length)
            {
                return PIVAPIReturnCode.PIV_DATA_FORMAT_ERROR;
            }

            BigInteger result = BigInteger.ModPow(
                new BigInteger(block, isUnsigned: true, isBigEndian: true),
                new BigInteger(key.D, isUnsigned: true, isBigEndian: true),
                new BigInteger(key.Modulus, isUnsigned: true, isBigEndian: true));
            byte[] resultBytes = result.ToByteArray(isUnsigned: true, isBigEndian: true);
            byte[] signature = new byte[key.Modulus.Length];
            Array.Copy(resultBytes, 0, signature, signature.Length - resultBytes.Length, resultBytes.Length);

            byte[] signatureEntry = null, answer = null;
            int signatureEntryLength = 0, answerLength = 0;
            ASN1Encoder.CreateTLVEntry(0x82, signature.Length, signature, ref signatureEntry, ref signatureEntryLength);
            ASN1Encoder.CreateTLVEntry(0x7C, signatureEntryLength, signatureEntry, ref answer, ref answerLength);
            return Answer(answer, ref buffer, ref bufferLength);
        }

        private static int KeyBits(AlgoId algoId)
        {
            switch (algoId)
            {
                case AlgoId.RSA1024:
                    return 1024;
                case AlgoId.RSA2048:
                    return 2048;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Copies answer into buffer and sets length to its size; a null or short buffer gets
        /// only the size.
        /// </summary>
        private static PIVAPIReturnCode Answer(byte[] answer, ref byte[] buffer, ref uint length)
        {
            length = (uint)answer.Length;
            if (buffer == null || buffer.Length < answer.Length)
            {
                return PIVAPIReturnCode.PIV_INSUFFICIENT_BUFFER;
            }
            Array.Copy(answer, buffer, answer.Length);
            return PIVAPIReturnCode.CRYPT_OK;
        }
    }
}

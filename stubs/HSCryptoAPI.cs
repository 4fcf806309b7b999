// Stand-in for the maker's HSCryptoAPI library, which calls Windows' crypt32: neither is on this
// machine. The structures that HSPIVCIVUtils fills, and the two encode calls it makes, which
// read the structure back from its pointer and DER-encode it with System.Formats.Asn1.
using System;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Text;

namespace HSCryptoAPI
{
    /// <summary>
    /// The digests PIVAPICSRBuilder keeps a DigestInfo prefix for, each a value of its own.
    /// </summary>
    public enum CRYPT_ALG_SID
    {
        CALG_MD2 = 1,
        CALG_MD5,
        CALG_SHA,
        CALG_SHA1,
        CALG_SHA_256,
        CALG_SHA_384,
        CALG_SHA_512
    }

    [Flags]
    public enum X509CERT_ENCODING_TYPE : uint
    {
        X509_ASN_ENCODING = 0x00000001,
        PKCS_7_ASN_ENCODING = 0x00010000
    }

    /// <summary>
    /// The structure types the encode calls take.
    /// </summary>
    public enum PKCS_OBJID_TYPE
    {
        X509_CERT = 1,
        X509_CERT_REQUEST_TO_BE_SIGNED = 4,
        X509_NAME = 7,
        X509_PUBLIC_KEY_INFO = 8
    }

    public enum CryptCertX500NameValueType : uint
    {
        CERT_RDN_PRINTABLE_STRING = 4
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPTOAPI_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_NAME_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_RDN_VALUE_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_BIT_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
        public uint cUnusedBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;
        public CRYPTOAPI_BLOB Parameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public CRYPT_BIT_BLOB PublicKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_RDN_ATTR
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;
        public uint dwValueType;
        public CERT_RDN_VALUE_BLOB Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_RDN
    {
        public uint cRDNAttr;
        public IntPtr rgRDNAttr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_NAME_INFO
    {
        public uint cRDN;
        public IntPtr rgRDN;
    }

    /// <summary>
    /// A formatted class, so that a null rgAttribute still goes through Marshal.StructureToPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class CRYPT_ATTRIBUTE
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;
        public uint cValue;
        public IntPtr rgValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_REQUEST_INFO
    {
        public uint dwVersion;
        public CERT_NAME_BLOB Subject;
        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        public uint cAttribute;
        public CRYPT_ATTRIBUTE rgAttribute;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_SIGNED_CONTENT_INFO
    {
        public CRYPTOAPI_BLOB ToBeSigned;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CRYPT_BIT_BLOB Signature;
    }

    public static class CryptoAPI
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// Encodes the structure at pvStructInfo into pbEncoded; with a null pbEncoded only the
        /// size is reported in pcbEncoded.
        /// </summary>
        public static bool CryptEncodeObject(uint dwCertEncodingType, int lpszStructType, IntPtr pvStructInfo, byte[] pbEncoded, ref int pcbEncoded)
        {
            // The encoding type argument is ignored in this stub, whereas crypt32 uses it to
            // choose the encoder.
            byte[] encoded = Encode(lpszStructType, pvStructInfo);
            if (encoded == null)
            {
                return false;
            }
            pcbEncoded = encoded.Length;
            if (pbEncoded != null)
            {
                if (pbEncoded.Length < encoded.Length)
                {
                    Marshal.SetLastPInvokeError(ERROR_MORE_DATA);
                    return false;
                }
                Array.Copy(encoded, pbEncoded, encoded.Length);
            }
            return true;
        }

        public static bool CryptAllocateAndEncodeObject(uint dwCertEncodingType, int lpszStructType, IntPtr pvStructInfo, out byte[] pvEncoded, ref int pcbEncoded)
        {
            pvEncoded = Encode(lpszStructType, pvStructInfo);
            pcbEncoded = pvEncoded?.Length ?? 0;
            return pvEncoded != null;
        }

        private static byte[] Encode(int structType, IntPtr pvStructInfo)
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            switch ((PKCS_OBJID_TYPE)structType)
            {
                case PKCS_OBJID_TYPE.X509_PUBLIC_KEY_INFO:
                    WritePublicKeyInfo(writer, Marshal.PtrToStructure<CERT_PUBLIC_KEY_INFO>(pvStructInfo));
                    break;

                case PKCS_OBJID_TYPE.X509_NAME:
                    WriteName(writer, Marshal.PtrToStructure<CERT_NAME_INFO>(pvStructInfo));
                    break;

                case PKCS_OBJID_TYPE.X509_CERT_REQUEST_TO_BE_SIGNED:
                    CERT_REQUEST_INFO request = Marshal.PtrToStructure<CERT_REQUEST_INFO>(pvStructInfo);
                    using (writer.PushSequence())
                    {
                        // cAttribute and rgAttribute are ignored in this stub, and the [0]
                        // attribute set is always written empty. crypt32 instead encodes the
                        // request's attributes there.
                        writer.WriteInteger(request.dwVersion);
                        writer.WriteEncodedValue(Bytes(request.Subject.pbData, request.Subject.cbData));
                        WritePublicKeyInfo(writer, request.SubjectPublicKeyInfo);
                        // [0] attributes, none.
                        writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
                        writer.PopSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
                    }
                    break;

                case PKCS_OBJID_TYPE.X509_CERT:
                    CERT_SIGNED_CONTENT_INFO signed = Marshal.PtrToStructure<CERT_SIGNED_CONTENT_INFO>(pvStructInfo);
                    using (writer.PushSequence())
                    {
                        writer.WriteEncodedValue(Bytes(signed.ToBeSigned.pbData, signed.ToBeSigned.cbData));
                        WriteAlgorithm(writer, signed.SignatureAlgorithm);
                        // The signature blob is held little-endian; the BIT STRING is big-endian.
                        byte[] signature = Bytes(signed.Signature.pbData, signed.Signature.cbData);
                        Array.Reverse(signature);
                        writer.WriteBitString(signature, (int)signed.Signature.cUnusedBits);
                    }
                    break;

                default:
                    Marshal.SetLastPInvokeError(ERROR_FILE_NOT_FOUND);
                    return null;
            }
            return writer.Encode();
        }

        private static void WriteAlgorithm(AsnWriter writer, CRYPT_ALGORITHM_IDENTIFIER algorithm)
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(algorithm.pszObjId);
                if (algorithm.Parameters.cbData > 0)
                {
                    writer.WriteEncodedValue(Bytes(algorithm.Parameters.pbData, algorithm.Parameters.cbData));
                }
            }
        }

        private static void WritePublicKeyInfo(AsnWriter writer, CERT_PUBLIC_KEY_INFO info)
        {
            using (writer.PushSequence())
            {
                WriteAlgorithm(writer, info.Algorithm);
                writer.WriteBitString(Bytes(info.PublicKey.pbData, info.PublicKey.cbData), (int)info.PublicKey.cUnusedBits);
            }
        }

        /// <summary>
        /// SEQUENCE OF SET OF SEQUENCE { type OID, PrintableString value }.
        /// </summary>
        private static void WriteName(AsnWriter writer, CERT_NAME_INFO name)
        {
            int rdnSize = Marshal.SizeOf<CERT_RDN>();
            int attrSize = Marshal.SizeOf<CERT_RDN_ATTR>();
            using (writer.PushSequence())
            {
                for (int i = 0; i < name.cRDN; i++)
                {
                    CERT_RDN rdn = Marshal.PtrToStructure<CERT_RDN>(name.rgRDN + (i * rdnSize));
                    using (writer.PushSetOf())
                    {
                        for (int j = 0; j < rdn.cRDNAttr; j++)
                        {
                            CERT_RDN_ATTR attr = Marshal.PtrToStructure<CERT_RDN_ATTR>(rdn.rgRDNAttr + (j * attrSize));
                            using (writer.PushSequence())
                            {
                                // dwValueType is ignored here, and every value is written as a
                                // PrintableString from its ASCII bytes. crypt32 instead encodes
                                // each value as the string type that dwValueType names.
                                writer.WriteObjectIdentifier(attr.pszObjId);
                                writer.WriteCharacterString(UniversalTagNumber.PrintableString,
                                    Encoding.ASCII.GetString(Bytes(attr.Value.pbData, attr.Value.cbData)));
                            }
                        }
                    }
                }
            }
        }

        private static byte[] Bytes(IntPtr data, uint length)
        {
            byte[] bytes = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(data, bytes, 0, (int)length);
            }
            return bytes;
        }
    }
}

/*
 * Builds a DER-encoded certificate signing request for an RSA key held on a PIV smart card, with
 * the private-key signature made by the card. GenerateCSR pulls the modulus and exponent out of
 * the card's BER-TLV public key and wraps them in a CERT_PUBLIC_KEY_INFO that points at unmanaged
 * buffers. ConstructCSR then encodes a one-attribute subject name and the request info, hashes it
 * with SHA-256, pads it into a PKCS#1 v1.5 block, has the card sign it through the wrapper and
 * session, and encodes request info, signature and algorithm OID into the signed structure. Each
 * step but FreePublicKeyInfo returns a PIVAPIReturnCode where NO_OP means success, turning any
 * exception it catches into that code and a log line. A wrapper and session must be set, by
 * constructor or properties, before signing; most steps free their own unmanaged memory, but the
 * public-key buffers live until GenerateCSR's finally block.
 */
using System;
using NLog;
using System.Collections.Generic;

using HSPIVAPIWrapper;
using HSWinSCard;
using HSUtils;
using HSASN1DERUtils;
using HSCryptoAPI;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace HSPIVCIVUtils
{
    /**
     * 
     *  PIVAPICSRBuilder
     * 
     */
    public class PIVAPICSRBuilder
    {
        #region members and properties

        /// <summary>
        /// Byte order of the signature handed to FinalizeCSR. MIN and MAX are aliases of BIG and
        /// LITTLE, and UNKNOWN is rejected by FinalizeCSR as ARGUMENT_INVALID.
        /// </summary>
        private enum ENDIAN
        {
            UNKNOWN = 0,
            BIG,
            LITTLE,
            MIN = BIG,
            MAX = LITTLE
        }

        /// <summary>
        ///   Holds the digest types predefined OIDs. The standard says this information is embedded 
        ///   automatically. However, I've tested multiple scenarios and it seems to fail every time 
        ///   unless the OIDs are manually built and added as identified by RFC3447 
        /// </summary>
        protected static Dictionary<CRYPT_ALG_SID, byte[]> _hashMagicOIDs = new Dictionary<CRYPT_ALG_SID, byte[]>()
        {
            //all  octets in hex
              { CRYPT_ALG_SID.CALG_SHA1, new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 } }
            , { CRYPT_ALG_SID.CALG_MD2, new byte[] { 0x30, 0x20, 0x30, 0x0C, 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x02, 0x02, 0x05, 0x00, 0x04, 0x10} }
            , { CRYPT_ALG_SID.CALG_MD5, new byte[] { 0x30, 0x20, 0x30, 0x0C, 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 } }
            , { CRYPT_ALG_SID.CALG_SHA, new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 } }
            , { CRYPT_ALG_SID.CALG_SHA_256, new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 } }
            , { CRYPT_ALG_SID.CALG_SHA_384, new byte[] { 0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 } }
            , { CRYPT_ALG_SID.CALG_SHA_512, new byte[] { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 } }
        };

        /// <summary>
        /// Wrapper whose Crypt call performs the private-key operation on the card; PKCS1v1_5Sign
        /// rejects a null value with ARGUMENT_INVALID.
        /// </summary>
        protected PIVAPIWrapper _wrapper;

        /// <summary>
        /// Session that supplies the card handle passed to the wrapper's Crypt call; must be
        /// non-null by the time PKCS1v1_5Sign runs.
        /// </summary>
        protected SCardSession _session;

        /// <summary>
        /// Leaves both wrapper and session null, so the PIVWrapper and Session setters must be used
        /// before GenerateCSR, or signing fails with ARGUMENT_INVALID.
        /// </summary>
        public PIVAPICSRBuilder() 
        {
            _wrapper = null;
            _session = null;
        }

        /// <summary>
        /// Rejects a null wrapper or session at construction with a PIVAPIException carrying
        /// ARGUMENT_INVALID, instead of at signing time.
        /// </summary>
        public PIVAPICSRBuilder(PIVAPIWrapper wrapper, SCardSession session)
        {
            if (wrapper == null)
            {
                throw new PIVAPIException("PIVAPI Wrapper is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
            }
            if (session == null)
            {
                throw new PIVAPIException("Smart Card Session is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
            }
            _wrapper = wrapper;
            _session = session;
        }

        /// <summary>
        /// Set-only properties, so the parameterless constructor can be followed by late
        /// assignment; they accept null without checking.
        /// </summary>
        public PIVAPIWrapper PIVWrapper { set => _wrapper = value; }
        
        public SCardSession Session { set => _session = value; }
        #endregion
        #region methods

        /// <summary>
        /// Attempts to generate a Certificate Signing Request (CSR) in DER format using 
        /// the provided CDN, PublicKey as well as the required private key operations. Generation 
        /// of a CSR is dependent on the specified keyType. Currently only X.509 certificates are 
        /// supported
        /// </summary>
        /// <param name="CDN">Certificate Distinguished Name</param>
        /// <param name="publicKey">PublicKey in BER-TLV format</param>
        /// <param name="keyType">The X.509 certificate type (User and CAK)</param>
        /// <param name="keyAlogID">PIVAPI Algorithm ID descriptor</param>
        /// <param name="outCSR">The CSR bytes</param>
        public virtual PIVAPIReturnCode GenerateCSR(
            string CDN, byte[] publicKey, PIVKeyType keyType, AlgoId keyAlogID, out byte[] outCSR)
        {
            // NO_OP is this code's success value; retVal stays NO_OP only if both steps below
            // succeed, and outCSR is assigned in finally, so a failure returns the error code with
            // outCSR null.
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            byte[] finalCSR = null;
            CERT_PUBLIC_KEY_INFO publicKeyInfo = new CERT_PUBLIC_KEY_INFO();
            
            try
            {
                // A null or empty key fails early with ARGUMENT_INVALID before any unmanaged
                // memory is allocated.
                if (publicKey == null || (publicKey != null && publicKey.Length == 0))
                {
                    throw new PIVAPIException("PublicKey argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // On return publicKeyInfo may hold unmanaged buffers even on failure, which is why
                // the finally block frees it whatever happened.
                retVal = BERTLVPublicKeyToCertPublicKeyInfo(publicKey, out publicKeyInfo);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("BERTLVPublicKeyToCertPublicKeyInfo failed", retVal);
                }

                // Passed by ref because ConstructCSR copies the struct, and its pointers, into the
                // request info it encodes.
                retVal = ConstructCSR(CDN, keyType, ref publicKeyInfo, keyAlogID, out finalCSR);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("ConstructCSR failed", retVal);
                }

            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                // The exact type is compared, so a subclass of PIVAPIException is reported as
                // GENERAL_EXCEPTION and loses its own return code.
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);

            }
            finally
            {
                // Frees the two unmanaged buffers built by BERTLVPublicKeyToCertPublicKeyInfo;
                // this must run after ConstructCSR, which still reads them through the copied
                // struct.
                FreePublicKeyInfo(ref publicKeyInfo);
                outCSR = finalCSR;
            }

            return retVal;
        }

        /// <summary>
        /// Converts the card's BER-TLV key into a CERT_PUBLIC_KEY_INFO whose parameter and key
        /// bytes live in unmanaged memory; ownership of those buffers passes to the caller, who
        /// must release them with FreePublicKeyInfo, also after a failed call, since the partly
        /// filled struct is still returned.
        /// </summary>
        protected PIVAPIReturnCode BERTLVPublicKeyToCertPublicKeyInfo(byte[] publicKey, out CERT_PUBLIC_KEY_INFO outCertPKInfo)
        {
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            CERT_PUBLIC_KEY_INFO publicKeyInfo = new CERT_PUBLIC_KEY_INFO();
            byte[] modulus = null;
            byte[] exponent = null;
            byte[] asn1PubKey = null;
            IntPtr pPubKeyInfo = IntPtr.Zero;

            try
            {

                if (publicKey == null || (publicKey != null && publicKey.Length == 0))
                {
                    throw new PIVAPIException("PublicKey argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // Modulus and exponent come back as raw big-integer bytes; a missing tag yields
                // null, which the next call rejects with ARGUMENT_INVALID.
                retVal = BERTLVPublicKeyExtract(publicKey, out modulus, out exponent);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("BERTLVPublicKeyExtract failed", retVal);
                }

                // Produces the DER sequence of the two integers that becomes the key bytes of the
                // structure.
                retVal = CreateASN1EncodePublicKey(modulus, exponent, out asn1PubKey);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("CreateASN1EncodePublicKey failed", retVal);
                }

                // Algorithm OID string stored in the key info; CryptoAPI encodes it when the
                // structure is serialized.
                publicKeyInfo.Algorithm.pszObjId = "1.2.840.113549.1.1.1";

                // Length and content of the parameter blob come from the same two-byte literal, so
                // cbData is 2 and matches the copied bytes.
                publicKeyInfo.Algorithm.Parameters.cbData = (UInt32)new byte[] { 05, 00 }.Length;

                UnmanagedMemoryUtils.ByteArrayToIntPtr(
                    new byte[] { 0x05, 0x00},
                    (int)publicKeyInfo.Algorithm.Parameters.cbData,
                    ref publicKeyInfo.Algorithm.Parameters.pbData);

                // cbData must equal the copied length, because CryptoAPI reads exactly cbData
                // bytes from pbData.
                publicKeyInfo.PublicKey.cbData = (UInt32)asn1PubKey.Length;

                UnmanagedMemoryUtils.ByteArrayToIntPtr(
                    asn1PubKey,
                    asn1PubKey.Length,
                    ref publicKeyInfo.PublicKey.pbData);

                publicKeyInfo.PublicKey.cUnusedBits = 0;

                // The managed struct is marshalled to unmanaged memory so CryptEncodeObject can
                // read it; this copy is freed in finally, while the buffers it points to are not.
                UnmanagedMemoryUtils.StructureToIntPtr<CERT_PUBLIC_KEY_INFO>(publicKeyInfo, ref pPubKeyInfo);

                int tmpSize = 0;
                // With a null output buffer CryptEncodeObject only reports the required size in
                // tmpSize; here the call serves to check that the structure encodes, and a failure
                // becomes CRYPTO_ERROR with the Win32 error text in the message.
                if (!CryptoAPI.CryptEncodeObject(
                        (uint)X509CERT_ENCODING_TYPE.PKCS_7_ASN_ENCODING |
                        (uint)X509CERT_ENCODING_TYPE.X509_ASN_ENCODING,
                        (int)PKCS_OBJID_TYPE.X509_PUBLIC_KEY_INFO,
                        pPubKeyInfo,
                        null,
                        ref tmpSize))
                {
                    throw new PIVAPIException(
                        string.Format("CreateASN1EncodePublicKey failed. {0}",
                            Utilities.GetLastErrorMessage(Utilities.GetLastError()))
                        , PIVAPIReturnCode.CRYPTO_ERROR);
                }
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);

            }
            finally
            {
                // Only the marshalled struct copy is released; the parameter and key buffers stay
                // referenced by publicKeyInfo for the caller.
                if (pPubKeyInfo != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(pPubKeyInfo);
                }
                // Assigned in finally so the caller also receives a partly built struct and can
                // free its buffers.
                outCertPKInfo = publicKeyInfo;
            }

            return retVal;
        }
        
        /// <summary>
        /// Attempts to extract the RSA Modulus and Exponent from a BER-TLV 
        /// encoded PIV public key 
        /// </summary>
        /// <param name="publicKey">The PIV BER-TLV public key</param>
        /// <param name="outModulus">RSA Modulus</param>
        /// <param name="outExponent">RSA Exponent</param>
        /// <remarks>
        /// From NIST SP 800-73, BER-TLV PIV Public Key (for RSA):
        /// 
        ///     Tag direction   TAG         Type    Description
        ///     --------------------------------------------------------------------
        ///     out             0x81        byte[]  RSA Modulus
        ///     out             0x82        byte[]  RSA exponent
        ///     
        /// </remarks>
        protected PIVAPIReturnCode BERTLVPublicKeyExtract(byte[] publicKey, 
            out byte[] outModulus, out byte[] outExponent)
        {
            // Both outputs are set in finally, so on any failure the caller gets null modulus and
            // exponent together with the error code.
            ASN1ReturnCode rc = ASN1ReturnCode.ERR_OK;
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            byte[] modulus = null;
            byte[] exponent = null;
            List<KeyValuePair<byte, byte[]>> tlvEntries = null;
            try
            {

                if (publicKey == null || (publicKey != null && publicKey.Length == 0))
                {
                    throw new PIVAPIException("PublicKey argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // The two-byte 0x7F 0x49 tag is handled by skipping its first byte, so the
                // extractor reads 0x49 as the tag. The entries parsed are the inner 0x81 and 0x82
                // TLVs of its value.
                KeyValuePair<byte, byte[]> keyObject = new KeyValuePair<byte, byte[]>();
                // Offset into the skipped array; the single extracted entry's value is the
                // concatenated inner TLVs.
                int ptr = 0;
                rc = ASN1Utilities.ExtractDERTLVEntry(
                        publicKey.Skip(1).ToArray(),
                        publicKey.Length - 1,
                        ref keyObject,
                        ref ptr);
                // Inner entries are parsed only when the outer entry was read; either failure is
                // reported as INVALID_RESPONSE.
                if (rc == ASN1ReturnCode.ERR_OK)
                {
                    rc = ASN1Utilities.ExtractDERTLVEntries(keyObject.Value, keyObject.Value.Length, ref tlvEntries);
                }
                if (rc != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("ExtractDERTLVEntries failed. {0}", rc.ToStringValue()),
                        PIVAPIReturnCode.INVALID_RESPONSE);
                }


                // Any 0x82 entry whose value is a single byte is dropped before the lookups below.
                tlvEntries.RemoveAll(i => (i.Key == 0x82 && i.Value.Length == 1));

                // FirstOrDefault on a list of KeyValuePair returns a default pair when the tag is
                // absent, so Value is null rather than an exception being thrown; with duplicate
                // tags the first one wins.
                modulus = tlvEntries.FirstOrDefault(x => x.Key == 0x81).Value;
                exponent = tlvEntries.FirstOrDefault(x => x.Key == 0x82).Value;
            }
            catch (Exception ex)
            {
                string retString = string.Empty;

                // Cleared so a failure after a partial extraction never leaks a half-read key to
                // the caller.
                modulus = null;
                exponent = null;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);

            }
            finally
            {
                outModulus = modulus;
                outExponent = exponent;
            }

            return retVal;
        }

        /// <summary>
        /// Releases the unmanaged parameter and key buffers of a CERT_PUBLIC_KEY_INFO built by
        /// BERTLVPublicKeyToCertPublicKeyInfo; a zero pointer is skipped, so a default or partly
        /// built struct is accepted.
        /// </summary>
        public static void FreePublicKeyInfo(ref CERT_PUBLIC_KEY_INFO pkInfo)
        {
            try
            {
                // The pointer fields are passed by ref so the memory helper works on the caller's
                // struct, which is itself passed by ref.
                if (pkInfo.Algorithm.Parameters.pbData != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(ref pkInfo.Algorithm.Parameters.pbData);
                }

                if (pkInfo.PublicKey.pbData != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(ref pkInfo.PublicKey.pbData);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, because this runs in GenerateCSR's finally
                // block and must not replace the real result.
                LogManager.GetCurrentClassLogger()?.Error(ex.Message);
            }
        }

        /// <summary>
        /// Builds a DER SEQUENCE holding modulus then exponent as INTEGERs; on failure the output
        /// is null and the code names the failing step.
        /// </summary>
        protected PIVAPIReturnCode CreateASN1EncodePublicKey(byte[] modulus, byte[] exponent, out byte[] outASN1PublicKey)
        {
            ASN1ReturnCode asn1Rc = ASN1ReturnCode.ERR_OK;
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            byte[] pubKey = null;
            byte[] encoded = null;
            int encodedLen = 0;
            byte[] modSeq = null;
            int modSeqLen = 0;
            try
            {
                if (modulus == null || (modulus != null && modulus.Length == 0))
                {
                    throw new PIVAPIException("Modulus argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                if (exponent == null || (exponent != null && exponent.Length == 0))
                {
                    throw new PIVAPIException("exponent argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // Encodes the modulus bytes as one INTEGER TLV into encoded, with its total size
                // in encodedLen.
                asn1Rc = ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, modulus.Length, modulus, 
                    ref encoded, ref encodedLen);
                if (asn1Rc != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("CreateDERTLVEntry(1) failed. {0}", 
                            asn1Rc.ToStringValue()), 
                        PIVAPIReturnCode.YOU_ARE_DUMB);
                }

                // modSeq starts null and grows with each appended TLV, so the order of these calls
                // fixes modulus first, exponent second.
                asn1Rc = ASN1Encoder.AddDERTLVToSequence(encoded, encodedLen, ref modSeq, ref modSeqLen);
                if (asn1Rc != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("AddDERTLVToSequence(1) failed. {0}",
                            asn1Rc.ToStringValue()),
                        PIVAPIReturnCode.YOU_ARE_DUMB);
                }

                // Reset so the second CreateDERTLVEntry call starts from a fresh buffer rather
                // than the modulus TLV.
                encoded = null;
                encodedLen = 0;
                asn1Rc = ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, exponent.Length, exponent,
                    ref encoded, ref encodedLen);
                if (asn1Rc != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("CreateDERTLVEntry(2) failed. {0}",
                            asn1Rc.ToStringValue()),
                        PIVAPIReturnCode.YOU_ARE_DUMB);
                }

                asn1Rc = ASN1Encoder.AddDERTLVToSequence(encoded, encodedLen, ref modSeq, ref modSeqLen);
                if (asn1Rc != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("AddDERTLVToSequence(2) failed. {0}",
                            asn1Rc.ToStringValue()),
                        PIVAPIReturnCode.YOU_ARE_DUMB);
                }

                // Only reached when both INTEGERs were appended; the catch block resets pubKey to
                // null.
                pubKey = modSeq;
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                pubKey = null;

                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}", ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);
            }
            finally
            {
                outASN1PublicKey = pubKey;
            }

            return retVal;
        }

        /// <summary>
        /// Runs the signing pipeline: subject name, request info, SHA-256 hash, PKCS#1 v1.5 block,
        /// card signature, then the final encoding. Each step must succeed before the next, since
        /// each consumes the previous one's output.
        /// </summary>
        protected virtual PIVAPIReturnCode ConstructCSR(
            string CDN, PIVKeyType keyType, ref CERT_PUBLIC_KEY_INFO publickKeyInfo, AlgoId keyAlogID, out byte[] outCSR)
        {
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            byte[] finalCSR = null;
            byte[] hash = null;

            try
            {             
                byte[] encodedX509Name;
                // The CDN string becomes a single common-name attribute; see EncodeX509_NAME.
                retVal = EncodeX509_NAME(CDN, out encodedX509Name);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("EncodeX509_NAME failed", retVal);
                }

                byte[] encodeCERT_REQUEST_INFO;
                // These exact DER bytes are both hashed below and embedded as the to-be-signed
                // part in FinalizeCSR, so the signature covers the same bytes the CSR carries.
                retVal = EncodeCERT_REQUEST_INFO(encodedX509Name, ref publickKeyInfo, out encodeCERT_REQUEST_INFO);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("EncodeCERT_REQUEST_INFO failed", retVal);
                }

                // The digest is always SHA-256, whatever the key size; the digest type passed on
                // and the signature OID below must stay consistent with it.
                using (SHA256 shaManaged = SHA256.Create())
                {
                    hash = shaManaged.ComputeHash(encodeCERT_REQUEST_INFO);
                }

                byte[] preSignedPKCS1v15 = null;
                // Yields a block as long as the key modulus: 128 bytes for RSA1024, 256 for
                // RSA2048.
                retVal = CreatePreSignedPKCS1v15(hash, CRYPT_ALG_SID.CALG_SHA_256, keyAlogID, out preSignedPKCS1v15);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("CreatePreSignedPKCS1v15 failed", retVal);
                }

                byte[] signature = null;
                // The card applies its private key to the already padded block; the result is the
                // raw signature.
                retVal = PKCS1v1_5Sign(
                            keyType, 
                            keyAlogID, 
                            preSignedPKCS1v15,
                            out signature);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("Failed to perform PKCS#1v1.5 digital signing operations", retVal);
                }

                // BIG makes FinalizeCSR reverse the signature bytes in place before encoding.
                retVal = FinalizeCSR(encodeCERT_REQUEST_INFO, signature, ENDIAN.BIG, 
                    "1.2.840.113549.1.1.11", out finalCSR);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("Failed to perform PKCS#1v1.5 digital signing operations", retVal);
                }
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);

            }
            finally
            {
                outCSR = finalCSR;
            }

            return retVal;
        }

        /// <summary>
        /// Wraps the padded block in the 0x7C template, sends it to the card through the wrapper's
        /// Crypt call and returns the 0x82 value of the response whose length equals the key size
        /// in bytes; on failure the output is null.
        /// </summary>
        protected virtual PIVAPIReturnCode PKCS1v1_5Sign(PIVKeyType keyType, AlgoId keyAlgoID, 
            byte[] preSignedPKCS1v15, out byte[] outPKCS1v15)
        {
            ASN1ReturnCode asn1RC = ASN1ReturnCode.ERR_OK;
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            // Response buffer of 1024 bytes; bufferLen carries its capacity in and the response
            // length back from Crypt.
            byte[] buffer = new byte[1024];
            UInt32 bufferLen = (UInt32)buffer.Length;
            int keyBits = 0;
            try
            {

                if (_wrapper == null)
                {
                    throw new PIVAPIException("PIVAPI Wrapper is invalid. A Wrapper object must be set before attempting to construct a CSR", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                if (_session == null)
                {
                    throw new PIVAPIException("Smart Card Session is invalid. A Smart Card Session must be set before attempting to construct a CSR", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // Maps the algorithm to its modulus size in bits, used later to pick the response
                // entry of keyBits/8 bytes; any other algorithm fails with ARGUMENT_INVALID.
                switch(keyAlgoID)
                {
                    case AlgoId.RSA1024:
                        keyBits = 1024;
                        break;
                    case AlgoId.RSA2048:
                        keyBits = 2048;
                        break;
                    default:
                        throw new PIVAPIException(
                            string.Format("Unsupported Key Algorithm ID {0}", keyAlgoID), 
                            PIVAPIReturnCode.ARGUMENT_INVALID);
                }
               
                /*
                    From FIPS 201-3 Table 15-1 Cryptographic Operations by Data Object:
                    ----------------------------------------------------------
                    CDH             RSA PKCS#1 v1.5 w/ 1,024
                    Sign            RSA PKCS#1 v1.5 w/ 1,024 or 2,048
                */

                byte[] dataObject = new byte[] { 0x82, 0x00, 0x81 };
                // Scratch buffers for DER length bytes; after MakeDERTLVLength the index is used
                // as the count of length bytes written at the buffer's start.
                byte[] dataField1 = new byte[16];
                int dataField1Index = dataField1.Length;
                byte[] dataField0 = new byte[16];
                int dataField0Index = dataField0.Length;

                // Length field for the 0x81 value, which is the whole padded block.
                asn1RC = ASN1Utilities.MakeDERTLVLength(preSignedPKCS1v15.Length, ref dataField1, ref dataField1Index);
                if (asn1RC != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("Failed to determine TLV Length(1). {0}", asn1RC.ToStringValue()),
                        PIVAPIReturnCode.YOU_ARE_DUMB);
                }

                // Length of the 0x7C value: the three fixed bytes, the 0x81 length bytes and the
                // block. For RSA2048, 256 bytes take a three-byte DER length, so dataSize is 256 +
                // 3 + 3 = 262.
                int dataSize = preSignedPKCS1v15.Length + dataField1Index + dataObject.Length;
                asn1RC = ASN1Utilities.MakeDERTLVLength(dataSize, ref dataField0, ref dataField0Index);
                if (asn1RC != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("Failed to determine TLV Length(2). {0}", asn1RC.ToStringValue()),
                        PIVAPIReturnCode.YOU_ARE_DUMB);
                }

                // Total size adds the 0x7C tag and the outer length bytes; for RSA2048 that is 262
                // + 3 + 1 = 266.
                byte[] data = new byte[dataSize + (dataField1Index + 1 /* For 0X7C TAG*/)];

                int dataIndex = 0;
                // Layout written in order: 0x7C, outer length, the fixed bytes of dataObject, the
                // 0x81 length, then the padded block.
                data[dataIndex] = 0x7C;
                dataIndex++;

                // Only the first dataField0Index bytes of the scratch buffer hold the length, so
                // only they are copied.
                Array.Copy(dataField0, 0, data, dataIndex, dataField0Index);
                dataIndex += dataField0Index;

                Array.Copy(dataObject, 0, data, dataIndex, dataObject.Length);
                dataIndex += dataObject.Length;

                Array.Copy(dataField1, 0, data, dataIndex, dataField1Index);
                dataIndex += dataField1Index;

                Array.Copy(preSignedPKCS1v15, 0, data, dataIndex, preSignedPKCS1v15.Length);
               
                // The card handle comes from the session, which is why both fields are checked
                // above.
                retVal = _wrapper.Crypt(_session.PIVAPI.CardHandle, keyAlgoID, keyType, data, 
                    (UInt32)data.Length, ref buffer, ref bufferLen);
                if (retVal != PIVAPIReturnCode.NO_OP)
                {
                    throw new PIVAPIException("Crypt failed", retVal);
                }

                List<KeyValuePair<byte, byte[]>> readTLV = null;
                // Reads the value of the 7C response template, then parses its inner entries.
                KeyValuePair<byte, byte[]> template = new KeyValuePair<byte, byte[]>();
                int ptr = 0;
                // The first TLV in the response is read as the template, and its value is split
                // into inner entries; either parse failure becomes INVALID_RESPONSE.
                asn1RC = ASN1Utilities.ExtractDERTLVEntry(buffer, (int)bufferLen, ref template, ref ptr);
                if (asn1RC == ASN1ReturnCode.ERR_OK)
                {
                    asn1RC = ASN1Utilities.ExtractDERTLVEntries(template.Value, template.Value.Length, ref readTLV);
                }
                if (asn1RC != ASN1ReturnCode.ERR_OK)
                {
                    throw new PIVAPIException(
                        string.Format("ExtractDERTLVEntries failed. {0}", asn1RC.ToStringValue()),
                        PIVAPIReturnCode.INVALID_RESPONSE);
                }
                // The length test picks out the signature even when other 0x82 entries are
                // present: 128 bytes for RSA1024, 256 for RSA2048.
                KeyValuePair<byte, byte[]> sig = readTLV.Find(x => (x.Key == 0x82 && x.Value.Length == keyBits/8));
                // List.Find returns a default pair, with key 0 and null value, when nothing
                // matches, so comparing to default detects a missing signature.
                if (sig.Equals(default(KeyValuePair<byte, byte[]>)))
                {
                    throw new PIVAPIException("Failed to find the resulting signature");
                }

                // On success buffer is replaced by the bare signature. On failure the catch
                // block clears it, so the caller receives null.
                buffer = sig.Value;
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                // Cleared so a failure never returns the raw response bytes as if they were a
                // signature.
                buffer = null;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);

            }
            finally
            {               
                outPKCS1v15 = buffer;
            }

            return retVal;
        }

        /// <summary>
        /// DER-encodes a name with one RDN holding one common-name attribute. The attribute value
        /// points into unmanaged memory, and the RDN array and name info are marshalled in turn, so
        /// every level is freed in finally.
        /// </summary>
        protected PIVAPIReturnCode EncodeX509_NAME(string CDN, out byte[] outEncoded)
        {
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;

            string cn = string.Empty;
            IntPtr pVal_Str = IntPtr.Zero;
            int encodedSize = 0;
            CERT_RDN_ATTR[] rgRDNAttr = null;
            CERT_RDN[] rgRDN = null;
            CERT_NAME_INFO cert_name_info = new CERT_NAME_INFO()
            {
                cRDN = 0,
                rgRDN = IntPtr.Zero
            };

            byte[] encoded = null;
            IntPtr pNameInfo = IntPtr.Zero;

            try
            {
                // Only a leading "CN=" is removed; any other text, including further
                // comma-separated attributes, becomes the CN value as it stands. A null CDN throws
                // here and is reported as GENERAL_EXCEPTION.
                if (CDN.StartsWith("CN="))
                {
                    cn = CDN.Substring(3);
                }
                else 
                {
                    cn = CDN;
                }

                // cn.Length serves as the byte count, which matches Encoding.ASCII output since it
                // yields one byte per character.
                UnmanagedMemoryUtils.ByteArrayToIntPtr(Encoding.ASCII.GetBytes(cn), cn.Length, ref pVal_Str);

                // The value type is printable string, and cbData equals the ASCII byte count
                // copied above.
                rgRDNAttr = new CERT_RDN_ATTR[]
                {
                    new CERT_RDN_ATTR()
                    {
                        //CN
                        pszObjId = "2.5.4.3",
                        dwValueType = (uint)CryptCertX500NameValueType.CERT_RDN_PRINTABLE_STRING,
                        Value = new CERT_RDN_VALUE_BLOB()
                        {
                            cbData = (uint)(cn.Length),
                            pbData = pVal_Str
                        }
                    }
                };

                // The attribute array is marshalled to unmanaged memory; its pointer is freed in
                // finally through rgRDN.
                rgRDN = new CERT_RDN[]
                {
                    new CERT_RDN()
                    {
                        cRDNAttr = (uint)(rgRDNAttr.Length),
                        rgRDNAttr = UnmanagedMemoryUtils.ArrayToIntPtr<CERT_RDN_ATTR>(rgRDNAttr)
                    }
                };

                // cRDN is 1 to match the single element of rgRDN.
                cert_name_info = new CERT_NAME_INFO()
                {
                    cRDN = 1U,
                    rgRDN = UnmanagedMemoryUtils.ArrayToIntPtr<CERT_RDN>(rgRDN)
                };

                UnmanagedMemoryUtils.StructureToIntPtr<CERT_NAME_INFO>(cert_name_info, ref pNameInfo);
                // The wrapper returns the encoded name in a managed array, so the unmanaged
                // structures can all be freed afterwards.
                if (!CryptoAPI.CryptAllocateAndEncodeObject(
                        (uint)X509CERT_ENCODING_TYPE.PKCS_7_ASN_ENCODING | (uint)X509CERT_ENCODING_TYPE.X509_ASN_ENCODING,
                        (int)PKCS_OBJID_TYPE.X509_NAME,
                        pNameInfo,
                        out encoded,
                        ref encodedSize))
                {
                    throw new PIVAPIException("CryptAlocateAndEncodeObject failed");
                }
              
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);

            }
            finally
            {
                // Frees run from the innermost level outward: attribute values, the attribute
                // array, the RDN array, then the marshalled name info. Each is skipped if it was
                // never allocated.
                if (rgRDNAttr != null && rgRDNAttr.Length > 0)
                {
                    foreach (CERT_RDN_ATTR attr in rgRDNAttr)
                    {
                        if (attr.Value.pbData != IntPtr.Zero)
                        {
                            UnmanagedMemoryUtils.FreeMemory(attr.Value.pbData);
                        }
                    }
                }

                if (rgRDN != null && rgRDN.Length > 0) 
                {
                    foreach (CERT_RDN rdn in rgRDN) 
                    {
                        if (rdn.rgRDNAttr != IntPtr.Zero) 
                        {
                            UnmanagedMemoryUtils.FreeMemory(rdn.rgRDNAttr);
                        }
                    }
                }

                if (cert_name_info.rgRDN != IntPtr.Zero) 
                {
                    UnmanagedMemoryUtils.FreeMemory(cert_name_info.rgRDN);
                }

                if (pNameInfo != IntPtr.Zero) 
                {
                    UnmanagedMemoryUtils.FreeMemory(pNameInfo);
                }
                // Null unless the encode succeeded.
                outEncoded = encoded;
            }

            return retVal;
        }

        /// <summary>
        /// DER-encodes a version-0 request info with no attributes from the encoded name and the
        /// caller's public key info. The key info is copied by value, so its unmanaged pointers are
        /// shared and stay owned by the caller.
        /// </summary>
        protected PIVAPIReturnCode EncodeCERT_REQUEST_INFO(
            byte[] encodedX509Name, ref CERT_PUBLIC_KEY_INFO publickKeyInfo, out byte[] outEncoded)
        {
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            byte[] encoded = null;
            CERT_REQUEST_INFO request = new CERT_REQUEST_INFO();
            CERT_NAME_BLOB name = new CERT_NAME_BLOB();
            IntPtr pRequest = IntPtr.Zero;
            
            try
            {
                // An empty name fails with ARGUMENT_INVALID before any unmanaged memory is
                // allocated.
                if (encodedX509Name == null || (encodedX509Name != null && encodedX509Name.Length == 0)) 
                {
                    throw new PIVAPIException("encodedX509Name argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // The name bytes are copied to unmanaged memory because the struct refers to them
                // by pointer; freed in finally.
                name = new CERT_NAME_BLOB()
                {
                    cbData = (uint)(encodedX509Name.Length),
                    pbData = UnmanagedMemoryUtils.ByteArrayToIntPtr(encodedX509Name, encodedX509Name.Length)
                };

                // dwVersion 0 and zero attributes give the simplest request info;
                // SubjectPublicKeyInfo reuses the caller's buffers rather than copying them.
                request = new CERT_REQUEST_INFO()
                {
                    Subject = name,
                    cAttribute = 0,
                    rgAttribute = null,
                    dwVersion = 0,
                    SubjectPublicKeyInfo = publickKeyInfo
                };

                int encodedSize = 0;
                // The request struct is marshalled so CryptoAPI can read it; the encoder output is
                // returned in a managed array.
                UnmanagedMemoryUtils.StructureToIntPtr<CERT_REQUEST_INFO>(request, ref pRequest);
                if (!CryptoAPI.CryptAllocateAndEncodeObject(
                        (uint)X509CERT_ENCODING_TYPE.PKCS_7_ASN_ENCODING | (uint)X509CERT_ENCODING_TYPE.X509_ASN_ENCODING,
                        (int)PKCS_OBJID_TYPE.X509_CERT_REQUEST_TO_BE_SIGNED,
                        pRequest,
                        out encoded,
                        ref encodedSize)) 
                {
                    throw new PIVAPIException("CryptAlocateAndEncodeObject failed");
                }
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);
            }
            finally
            {
                // Only the name copy and the marshalled struct are freed; the public-key buffers
                // are released later by GenerateCSR.
                if (name.pbData!= IntPtr.Zero) 
                {
                    UnmanagedMemoryUtils.FreeMemory(name.pbData);
                }
                if (pRequest != IntPtr.Zero) 
                {
                    UnmanagedMemoryUtils.FreeMemory(pRequest);
                }
                outEncoded = encoded;
            }
            return retVal;
        }
   
        /// <summary>
        /// This will create the PKCS1 v1.5 data. The purpose of this method is to prepare the PKCS1 v1.5 data so the entire buffer 
        /// can then passed to the PIV for signing
        /// </summary>
        /// <param name="hash">CERT_REQUEST_INFO hash</param>
        /// <param name="digestType">The hash type algorithm</param>
        /// <param name="keyAlogID">The smart card algorithm ID</param>
        /// <param name="outPreSigned">The resulting PKCS1v1_5 message</param>
        private PIVAPIReturnCode CreatePreSignedPKCS1v15(byte[] hash, CRYPT_ALG_SID digestType, AlgoId keyAlogID, out byte[] outPreSigned)
        {
            // Worked case for RSA2048 with SHA-256: the block is 256 bytes, the SHA-256 prefix in
            // the table is 19 bytes and the hash 32, so padding is 256 - (3 + 19 + 32) = 202 bytes
            // of 0xFF.
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            byte[] preSigned = null;
            int pkcs1v15Len = 0;
            try
            {
                if (hash == null || (hash != null && hash.Length == 0))
                {
                    throw new PIVAPIException("The hash argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // The block length in bits equals the modulus size; other algorithms fail with
                // ARGUMENT_INVALID.
                switch(keyAlogID)
                {
                    case AlgoId.RSA1024:
                        pkcs1v15Len = 1024;
                        break;
                    case AlgoId.RSA2048:
                        pkcs1v15Len = 2048;
                        break;
                    default:
                        throw new PIVAPIException(string.Format("Unsupported Key Algorithm ID {0}", keyAlogID), PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                int index = 0;
                int pkcs1v1PadLen = 0;
                // A digest type with no entry in the table throws KeyNotFoundException, which is
                // reported as GENERAL_EXCEPTION.
                byte[] hashMagicOID = _hashMagicOIDs[digestType];

                //from RFC3447: All are octets in hex
                // 00 | 01 | FF | FF | FF | ...... | FF | 00 | 30 21 30 09 06 05 2B 0E 03 02 1A 05 00 04 14 || + value of SHA1 hash

                
                // Allocate size of Key Bits for PKCS1v15
                preSigned = new byte[pkcs1v15Len / 8];

                //Fill the array with FFFFFFFF-FFFFFFFF-FFFFFFFF as per RFC3447
                ArrayExtensions.Fill<byte>(preSigned, 0xFF);
                // The whole array was pre-filled with 0xFF, so only the two header bytes, the
                // separator, prefix and hash need writing; the skipped span keeps its 0xFF
                // padding.
                preSigned[index] = 0x00;
                index++;
                preSigned[index] = 0x01;
                index++;

                // ---- Skip over the 0xFF padding octets
                pkcs1v1PadLen = preSigned.Length - (3 + hashMagicOID.Length + hash.Length);
                // Skips the padding; in the RSA2048 and SHA-256 case index goes from 2 to 204,
                // where the 0x00 separator is written.
                index += pkcs1v1PadLen;
                // ----

                preSigned[index] = 0x00;
                // Continuing the example, the prefix then fills bytes 205 to 223.
                index++;

                // Magic OID            
                Array.Copy(hashMagicOID, 0, preSigned, index, hashMagicOID.Length);
                // Now the hash starts at 224, and 224 + 32 ends exactly at 256.
                index += hashMagicOID.Length;

                // The hash fills the last hash.Length bytes, so the block ends with the digest.
                Array.Copy(hash, 0, preSigned, index, hash.Length);
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);
            }
            finally
            {
                outPreSigned = preSigned;
            }

            return retVal;
        }

        /// <summary>
        /// Encodes the request info, signature and signature algorithm OID into the final signed
        /// structure. The request info is embedded as already-encoded bytes, so it must be the same
        /// DER that was hashed and signed.
        /// </summary>
        private PIVAPIReturnCode FinalizeCSR(
            byte[] certRequestInfo, byte[] signature, ENDIAN endian, string signatureAlgorithm, out byte[] outFinalCSR)
        {
            PIVAPIReturnCode retVal = PIVAPIReturnCode.NO_OP;
            CERT_SIGNED_CONTENT_INFO signedContentInfo = new CERT_SIGNED_CONTENT_INFO();
            IntPtr pContentInfo = IntPtr.Zero;
            byte[] csrFinal = null;
            int csrFinalSize = 0;

            try
            {
                if (certRequestInfo == null || (certRequestInfo != null && certRequestInfo.Length == 0))
                {
                    throw new PIVAPIException("The certRequestInfo argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                if (signature == null || (signature != null && signature.Length == 0))
                {
                    throw new PIVAPIException("The signature argument is invalid", PIVAPIReturnCode.ARGUMENT_INVALID);
                }
                // UNKNOWN is refused because the byte order of the signature must be known before
                // it is handed to the encoder.
                if (endian == ENDIAN.UNKNOWN)
                {
                    throw new PIVAPIException("Endian not set", PIVAPIReturnCode.ARGUMENT_INVALID);
                }

                // The reversal happens in place, so the caller's signature array is also left
                // reversed.
                if (endian == ENDIAN.BIG)
                {
                    Array.Reverse(signature);
                }

                // Both blobs are copied to unmanaged memory with cbData equal to the copied
                // length; they are freed in finally.
                signedContentInfo.ToBeSigned.cbData = (uint)certRequestInfo.Length;
                signedContentInfo.ToBeSigned.pbData = UnmanagedMemoryUtils.ByteArrayToIntPtr(certRequestInfo, certRequestInfo.Length);
                signedContentInfo.Signature.cbData = (uint)signature.Length;
                signedContentInfo.Signature.pbData = UnmanagedMemoryUtils.ByteArrayToIntPtr(signature, signature.Length);
                signedContentInfo.SignatureAlgorithm.pszObjId = signatureAlgorithm;

                // A marshalling failure is reported as SC_SYSTEM_ERROR, separate from an encoding
                // failure, which is CRYPTO_ERROR.
                if (UnmanagedMemoryUtils.StructureToIntPtr<CERT_SIGNED_CONTENT_INFO>(signedContentInfo, ref pContentInfo) != CommonReturnCode.OK)
                {
                    throw new PIVAPIException("Failed to convert CERT_SIGNED_CONTENT_INFO to IntPtr", PIVAPIReturnCode.SC_SYSTEM_ERROR);
                }

                // The output is a managed array holding the full DER CSR, returned through
                // outFinalCSR.
                if (!CryptoAPI.CryptAllocateAndEncodeObject(
                            (uint)X509CERT_ENCODING_TYPE.PKCS_7_ASN_ENCODING | (uint)X509CERT_ENCODING_TYPE.X509_ASN_ENCODING,
                            (int)PKCS_OBJID_TYPE.X509_CERT,
                            pContentInfo,
                            out csrFinal,
                            ref csrFinalSize)) 
                {
                    throw new PIVAPIException("CryptAllocateAndEncodeObject failed", PIVAPIReturnCode.CRYPTO_ERROR);
                }
            }
            catch (Exception ex)
            {
                string retString = string.Empty;
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    retVal = (ex as PIVAPIException).ReturnCode;
                    retString = string.Format("PIVAPI Exception occurred. Error: {0}",
                        (ex as PIVAPIException).ReturnCode.ToStringValue());
                }
                else
                {
                    retVal = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    retString = string.Format("Exception of type {0} occurred. Error: {1}",
                        ex.GetType(), ex.Message);
                }

                LogManager.GetCurrentClassLogger().Error(retString);
            }
            finally
            {
                // The two blobs and the marshalled struct are freed whether or not encoding
                // succeeded; zero pointers from an early failure are skipped.
                if (signedContentInfo.ToBeSigned.pbData != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(signedContentInfo.ToBeSigned.pbData);
                }
                if (signedContentInfo.Signature.pbData != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(signedContentInfo.Signature.pbData);
                }
                if (pContentInfo != IntPtr.Zero)
                {
                    UnmanagedMemoryUtils.FreeMemory(pContentInfo);
                }

                outFinalCSR = csrFinal;
            }

            return retVal;
        }

        #endregion
    }
}

// Stand-in for the types of the maker's HSPIVAPIWrapper library (the PIVAPI middleware's
// wrapper), which is not available here: only the types and members that HSPIVCIVUtils uses.
// The card itself is PIVAPIWrapper.cs.
using System;

namespace HSPIVAPIWrapper
{
    /// <summary>
    /// CRYPT_OK and NO_OP are both the success value 0; every other member has a value of its own.
    /// </summary>
    public enum PIVAPIReturnCode
    {
        CRYPT_OK = 0,
        NO_OP = CRYPT_OK,
        CRYPT_ERROR,
        CRYPT_NOT_SUPPORTED,
        CRYPT_PARAM_ERROR,
        CRYPT_MEM_ERROR,
        CRYPT_MEM_ALLOC_ERROR,
        CRYPT_DATA4RNG_ERR,
        CRYPT_KEY_HANDLE_ERROR,
        CRYPT_RETRY_NEEDED,
        CRYPT_IDENTIFIER_FORMAT_ERROR,
        CRYPT_ARGS_BAD,
        CRYPT_BUFFER_TOO_SMALL,
        CRYPT_ERROR_NOT_FOUND,
        PIV_AUTHENTICATION_FAILURE_RETRIES_LEFT,
        PIV_AUTHENTICATION_FAILURE_RETRIES_EXHAUSTED,
        PIV_INSUFFICIENT_BUFFER,
        PIV_MEMORY_PROCESSING_ERROR,
        PIV_OBJECT_NOT_FOUND,
        PIV_STRING_CONVERSION_ERROR,
        PIV_DATA_FORMAT_ERROR,
        PIV_SCARD_E_INVALID_HANDLE,
        PIV_SCARD_E_INVALID_VALUE,
        PIV_SCARD_E_NOT_TRANSACTED,
        PIV_SCARD_E_NO_MEMORY,
        PIV_SCARD_E_SHARING_VIOLATION,
        PIV_SCARD_E_UNEXPECTED,
        PIV_SCARD_E_UNEXPECTED_RESPONSE,
        PIV_SCARD_E_UNKNOWN_CARD,
        PIV_SCARD_E_UNKNOWN_SW,
        PIV_SCARD_F_COMM_ERROR,
        PIV_SCARD_W_REMOVED_CARD,
        PIV_SCARD_W_RESET_CARD,
        ASN1_ENCODE_ERROR,
        ASN1_DECODE_ERROR,
        GENERAL_EXCEPTION,
        ARGUMENT_INVALID,
        INVALID_RESPONSE,
        CRYPTO_ERROR,
        SC_SYSTEM_ERROR,
        YOU_ARE_DUMB
    }

    public class PIVAPIException : Exception
    {
        public PIVAPIException(string message) : this(message, PIVAPIReturnCode.GENERAL_EXCEPTION)
        {
        }

        public PIVAPIException(string message, PIVAPIReturnCode returnCode) : base(message)
        {
            ReturnCode = returnCode;
        }

        public PIVAPIReturnCode ReturnCode { get; }
    }

    /// <summary>
    /// The PIV cryptographic algorithm identifiers (SP 800-78).
    /// </summary>
    public enum AlgoId : byte
    {
        RSA1024 = 0x06,
        RSA2048 = 0x07
    }

    /// <summary>
    /// The PIV key slots (SP 800-73).
    /// </summary>
    public enum PIVKeyType : byte
    {
        PIV_AUTHENTICATION = 0x9A,
        DIGITAL_SIGNATURE = 0x9C,
        KEY_MANAGEMENT = 0x9D,
        CARD_AUTHENTICATION = 0x9E
    }

    /// <summary>
    /// The key slots as the CIV interface names them; HSPIVCIVUtils names no member.
    /// </summary>
    public enum CIVKeyType
    {
    }

    /// <summary>
    /// The tags of the descriptions that Connect takes: the reader's label and the caller's data.
    /// </summary>
    public enum PIVConnectionDescriptionTags
    {
        TGT_LABEL = 1,
        TGT_USERDATA = 2
    }

    public interface IPIVAPIWrapper
    {
        /// <summary>
        /// With no label, writes the attached readers' names into descriptions as a PC/SC
        /// multi-string and sets descriptionsLength; with a label, connects to that reader.
        /// </summary>
        PIVAPIReturnCode Connect(bool sharedConnection, PIVConnectionDescriptionTags labelTag, byte[] label,
            PIVConnectionDescriptionTags userDataTag, byte[] userData,
            ref byte[] descriptions, ref uint descriptionsLength, out uint cardHandle);

        /// <summary>
        /// Selects a card application. A null or short response buffer gives
        /// PIV_INSUFFICIENT_BUFFER with the size needed in responseLength.
        /// </summary>
        PIVAPIReturnCode SelectCardApplication(uint cardHandle, byte[] applicationID, uint applicationIDLength,
            ref byte[] response, ref uint responseLength);
    }
}

using HSASN1DERUtils;
using HSPIVAPIWrapper;
using HSUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static HSASN1DERUtils.ASN1Utilities;

namespace HSPIVCIVUtils
{
    /// <summary>
    /// Static helpers that connect to readers, select the card applet, build authentication
    /// templates, parse the discovery object and translate return codes. Every method catches its
    /// own exceptions, logs them and reports the failure only through the returned code, so callers
    /// must check it.
    /// </summary>
    public class PIVCIVUtils
    {
        /// <summary>
        /// An array containing the application identifier bytes used to select the PIV applet  
        /// </summary>
        public static readonly byte[] PIVApplicationID = { 0xA0, 0x00, 0x00, 0x03, 0x08, 0x00, 0x00, 0x10, 0x00, 0x01, 0x00 };
        /// <summary>
        /// One logger is shared by every static method of this class.
        /// </summary>
        protected static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The GetLocallyAttachedReaders method connects to PIVAPI for the sole purpose of enumerating the available
        /// smart card readers attached to the current machine.
        /// </summary>
        /// <param name="wrapper">
        /// An instance of the PIV API Wrapper that will be used to make calls to PIV API
        /// </param>
        /// <param name="sharedConnection">
        /// A flag indicating whether the PIVAPI connection should be exclusive or shared with other applications
        /// </param>
        /// <param name="outAvailableReaders">
        /// A list of available readers if the method is successful
        /// </param>
        /// <returns>The result of the process</returns>
        public static PIVAPIReturnCode GetLocallyAttachedReaders(IPIVAPIWrapper wrapper, bool sharedConnection, out List<string> outAvailableReaders)
        {
            // The return code stays CRYPT_OK unless a wrapper call fails or the catch block
            // replaces it.
            PIVAPIReturnCode ret = PIVAPIReturnCode.CRYPT_OK;
            UInt32 cardHandle = 0;
            Byte[] descriptions = null;
            UInt32 descriptionsLength = 0;
            List<string> availReaders = null;

            try
            {
                // Obtain descriptions of any available readers
                descriptionsLength = 2048;
                descriptions = new Byte[descriptionsLength];
                // Zero-filling the buffer means any unused tail reads as terminators rather than
                // stale bytes.
                descriptions.Fill((byte)0);

                // No reader label is passed, so this connection is used only to get the reader
                // description list back from the wrapper.
                ret = wrapper.Connect(true, PIVConnectionDescriptionTags.TGT_LABEL, null, PIVConnectionDescriptionTags.TGT_USERDATA, null, ref descriptions, ref descriptionsLength, out cardHandle);
                if (ret != PIVAPIReturnCode.CRYPT_OK)
                {
                    throw new PIVAPIException($"PIVConnect failed", ret);
                }

                // An empty or missing description list is reported as CRYPT_ERROR_NOT_FOUND, which
                // callers can tell apart from a connect failure.
                if (descriptions == null || (descriptionsLength == 0))
                {
                    throw new PIVAPIException(HSPIVCIVUtilsResource.PIVCONNECT_ERR_NOREADERS, PIVAPIReturnCode.CRYPT_ERROR_NOT_FOUND);
                }

                if (descriptions != null && (descriptionsLength != 0))
                {
                    // Start offset of the reader name currently being scanned.
                    int iCurPos = 0;

                    // Parse the read names as the overall string contains additional sub strings added by Microsoft internally
                    for (var i = 0; i < descriptionsLength; i++)
                    {
                        if (descriptions[i] == 0x00)
                        {
                            string RdrName = Encoding.ASCII.GetString(descriptions, iCurPos, i - iCurPos);
                            // The list is created only when the first name is found, so the caller
                            // receives null, never an empty list.
                            if (availReaders == null)
                            {
                                availReaders = new List<string>();
                            }
                            availReaders.Add(RdrName);
                            // A zero byte right after a terminator ends the list. Otherwise the
                            // next name starts one byte past this terminator.
                            if (((i + 1) < descriptionsLength) && (descriptions[i + 1] == 0x00))
                            {
                                break;
                            }
                            else
                            {
                                iCurPos = i + 1;
                            }
                        }
                    }

                    // Writes the raw description buffer as hex and ASCII to the console.
                    Console.WriteLine(HSUtils.Utilities.DumpHexWithAscii(descriptions, (int)descriptionsLength, null));
                }
            }
            catch (Exception ex)
            {
                string stLogMessage = null;

                // Any failure discards names gathered so far, so the caller never receives a
                // partial list.
                availReaders = null;

                // Only an exact PIVAPIException keeps its own code. Any other exception, including
                // subclasses, becomes GENERAL_EXCEPTION.
                if (ex.GetType() == typeof(PIVAPIException))
                {
                    ret = ((PIVAPIException)ex).ReturnCode;
                    stLogMessage = $"PIV API Exception Occurred - {ex.Message}";
                }
                else
                {
                    ret = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    stLogMessage = $"Exception Occurred - {ex.Message}.";
                }

                _logger.Error(stLogMessage);
            }
            finally
            {
                // The out list is assigned in finally, so it is always set: either the parsed
                // names or null.
                outAvailableReaders = availReaders;
            }

            return ret;
        }

        /// <summary>
        /// The ConnectToLocalReader method connects to a PIVAPI smart card reader with the specified name
        /// </summary>
        /// <param name="wrapper">
        /// An instance of the PIV API Wrapper that will be used to make calls to PIV API
        /// </param>
        /// <param name="sharedConnection">
        /// A flag indicating whether the PIVAPI connection should be exclusive or shared with other applications
        /// </param>
        /// <param name="readerName">
        /// The name of the reader to connect with
        /// </param>
        /// <param name="outCardHandle">
        /// An out parameter containing an opaque handle for use during the session. This handle is all ways valid even if the call fails.  
        /// If the call fails _CIV_InvalidHandle will be returned
        /// </param>
        /// <returns></returns>
        public static PIVAPIReturnCode ConnectToLocalReader(IPIVAPIWrapper wrapper, bool sharedConnection, string readerName, ref uint outCardHandle)
        {
            PIVAPIReturnCode ret = PIVAPIReturnCode.CRYPT_OK;
            // Stays 0 unless Connect supplies a handle. The finally block passes this value out
            // even on failure, so callers must check the return code before using the handle.
            UInt32 cardHandle = 0;

            try
            {
                Byte[] descriptions = null;
                UInt32 descriptionsLength = 0;

                // Argument checks throw PIVAPIException so they share the single logging and
                // return-code path in the catch block.
                if (wrapper == null)
                {
                    throw new PIVAPIException("PIVAPI Wrapper argument is invalid", PIVAPIReturnCode.CRYPT_ARGS_BAD);
                }

                if (String.IsNullOrWhiteSpace(readerName))
                {
                    throw new PIVAPIException("The readerName argument is invalid", PIVAPIReturnCode.CRYPT_ARGS_BAD);
                }

                // The reader name is sent as ASCII bytes without a terminator. No description
                // buffer is requested for a named connection.
                ret = wrapper.Connect(sharedConnection, PIVConnectionDescriptionTags.TGT_LABEL, Encoding.ASCII.GetBytes(readerName), PIVConnectionDescriptionTags.TGT_USERDATA, null, ref descriptions, ref descriptionsLength, out cardHandle);
                if (ret != PIVAPIReturnCode.CRYPT_OK)
                {
                    throw new PIVAPIException("PIVConnect failed", ret);
                }
            }
            catch (Exception ex)
            {
                string stLogMessage = null;

                if (ex.GetType() == typeof(PIVAPIException))
                {
                    ret = ((PIVAPIException)ex).ReturnCode;
                    stLogMessage = $"PIV API Exception Occurred - {ex.Message}";
                }
                else
                {
                    ret = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    stLogMessage = $"Exception Occurred - {ex.Message}.";
                }

                _logger.Error(stLogMessage);
            }
            finally
            {
                outCardHandle = cardHandle;
            }

            return ret;
        }

        /// <summary>
        /// The InitializePIVApplet method selects the PIV applet on the smart card
        /// </summary>
        /// <param name="wrapper">
        /// An instance of the PIV API Wrapper that will be used to make calls to PIV API
        /// </param>
        /// <param name="cardHandle">
        /// The handle of the connected card
        /// </param>
        /// <returns>The result of the process</returns>
        public static PIVAPIReturnCode InitializePIVApplet(IPIVAPIWrapper wrapper, uint cardHandle)
        {
            // Selects the applet identified by PIVApplicationID.
            return SelectCardApplication(wrapper, cardHandle, PIVApplicationID);
        }

        /// <summary>
        /// The SelectCardApplication method selects the card application with the specified application identifier
        /// </summary>
        /// <param name="wrapper">
        /// An instance of the PIV API Wrapper that will be used to make calls to PIV API
        /// </param>
        /// <param name="cardHandle">
        /// The handle of the connected card
        /// </param>
        /// <param name="applicationID">
        /// The identifier of the application to select
        /// </param>
        /// <returns>The result of the process</returns>
        public static PIVAPIReturnCode SelectCardApplication(IPIVAPIWrapper wrapper, uint cardHandle, byte[] applicationID)
        {
            PIVAPIReturnCode ret = PIVAPIReturnCode.CRYPT_OK;

            try
            {
                Byte[] response = null;
                UInt32 responseLength = 0;

                if (wrapper == null)
                {
                    throw new PIVAPIException("PIVAPI Wrapper argument is invalid", PIVAPIReturnCode.CRYPT_ARGS_BAD);
                }

                // First call, made with no buffer, only learns the response size.
                // PIV_INSUFFICIENT_BUFFER is the expected result here, not an error.
                ret = wrapper.SelectCardApplication(cardHandle, applicationID, (uint)applicationID.Length, ref response, ref responseLength);
                if (ret != PIVAPIReturnCode.CRYPT_OK && ret != PIVAPIReturnCode.PIV_INSUFFICIENT_BUFFER)
                {
                    throw new PIVAPIException("SelectCardApplication(1) failed", ret);
                }

                // If the wrapper reports a short buffer but gives no size, a second call cannot be
                // sized, so this step stops with CRYPT_BUFFER_TOO_SMALL.
                if (ret == PIVAPIReturnCode.PIV_INSUFFICIENT_BUFFER && responseLength == 0)
                {
                    throw new PIVAPIException("SelectCardApplication(1) failed. Insufficent buffer encountered but unable to calculate buffer size", PIVAPIReturnCode.CRYPT_BUFFER_TOO_SMALL);
                }

                // Repeat the selection with a buffer of the required size
                response = new Byte[responseLength];

                // Second call with a buffer of the reported size. The response content is not
                // returned to the caller; only success or failure matters here.
                ret = wrapper.SelectCardApplication(cardHandle, applicationID, (uint)applicationID.Length, ref response, ref responseLength);
                if (ret != PIVAPIReturnCode.CRYPT_OK)
                {
                    throw new PIVAPIException("SelectCardApplication(2) failed", ret);
                }
            }
            catch (Exception ex)
            {
                string stLogMessage = null;

                if (ex.GetType() == typeof(PIVAPIException))
                {
                    ret = ((PIVAPIException)ex).ReturnCode;
                    stLogMessage = $"PIV API Exception Occurred - {ex.Message}";
                }
                else
                {
                    ret = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    stLogMessage = $"Exception Occurred - {ex.Message}.";
                }

                _logger.Error(stLogMessage);
            }

            return ret;
        }

        /// <summary>
        /// The CreateAuthenticatorTLV creates a generic authentication template as defined in the PIV CIV Manager Requirements
        /// document, section 6.2.2.1, table 5
        /// </summary>
        /// <param name="authData">
        /// A byte array containing the challenge data
        /// </param>
        /// <param name="authTypeData">
        /// A byte array containing the authtype  
        /// </param>
        /// <param name="outAuthTLV">
        /// OUTPUT: A byte array containing the generic authentication template
        /// </param>
        /// <returns>The result of the process</returns>
        public static PIVAPIReturnCode CreateAuthenticatorTLV(byte[] authData, byte[] authTypeData, out byte[] outAuthTLV)
        {
            PIVAPIReturnCode ret = PIVAPIReturnCode.CRYPT_OK;

            // Each part is optional. A null input leaves its buffer null and its length 0, so that
            // part adds nothing to the combined template.
            byte[] channTmp = null;
            int channTmpLen = 0;
            byte[] authTmp = null;
            int authTmpLen = 0;
            byte[] authTMPL = null;
            int authTMPLLen = 0;

            try
            {
                if (authData != null)
                {
                    // Null means leave the challenge out, but an empty array is rejected as a bad
                    // argument.
                    if (authData.Length == 0)
                    {
                        throw new PIVAPIException("The AuthData argument is invalid", PIVAPIReturnCode.CRYPT_ARGS_BAD);
                    }

                    // Create the ASN.1 TLV entry for the challenge
                    if (HSASN1DERUtils.ASN1Encoder.CreateTLVEntry(0x81, authData.Length, authData, ref channTmp, ref channTmpLen) != HSASN1DERUtils.ASN1ReturnCode.NO_ERROR)
                    {
                        throw new PIVAPIException("ASN.1 TLV Creation(1) failed", PIVAPIReturnCode.ASN1_ENCODE_ERROR);
                    }
                }

                if (authTypeData != null)
                {
                    if (authTypeData.Length == 0)
                    {
                        throw new PIVAPIException("The AuthTypeData argument is invalid", PIVAPIReturnCode.CRYPT_ARGS_BAD);
                    }

                    // Create the ASN.1 TLV entry for the authority identifier
                    if (HSASN1DERUtils.ASN1Encoder.CreateTLVEntry(0x83, authTypeData.Length, authTypeData, ref authTmp, ref authTmpLen) != HSASN1DERUtils.ASN1ReturnCode.NO_ERROR)
                    {
                        throw new PIVAPIException("ASN.1 TLV Creation(2) failed", PIVAPIReturnCode.ASN1_ENCODE_ERROR);
                    }
                }

                // Sized to hold both entries in order. If both inputs are null it has length 0,
                // and the outer template still encodes with an empty value.
                byte[] authDataPlusChallTLV = new byte[channTmpLen + authTmpLen];

                if (channTmp != null)
                {
                    Array.Copy(channTmp, authDataPlusChallTLV, channTmpLen);
                }

                if (authTmp != null)
                {
                    Array.Copy(authTmp, 0, authDataPlusChallTLV, channTmpLen, authTmpLen);
                }

                // Wraps the concatenated entries in an outer tag 0x67. With the 18-byte challenge
                // above and a 3-byte type entry, the value is 21 bytes and the result is 23 bytes.
                if (HSASN1DERUtils.ASN1Encoder.CreateTLVEntry(0x67, authDataPlusChallTLV.Length, authDataPlusChallTLV, ref authTMPL, ref authTMPLLen) != HSASN1DERUtils.ASN1ReturnCode.NO_ERROR)
                {
                    throw new PIVAPIException("ASN.1 TLV Creation(3) failed", PIVAPIReturnCode.ASN1_ENCODE_ERROR);
                }
            }
            catch (Exception ex)
            {
                string stLogMessage = null;

                // Clears any partly built template so that a failure always returns null.
                authTMPL = null;

                if (ex.GetType() == typeof(PIVAPIException))
                {
                    ret = ((PIVAPIException)ex).ReturnCode;
                    stLogMessage = $"PIV API Exception Occurred - {ex.Message}";
                }
                else
                {
                    ret = PIVAPIReturnCode.GENERAL_EXCEPTION;
                    stLogMessage = $"Exception Occurred - {ex.Message}.";
                }

                _logger.Error(stLogMessage);
            }
            finally
            {
                outAuthTLV = authTMPL;
            }

            return ret;
        }

        /// <summary>
        /// The ExtractDiscoveryObject method extracts the PIV applet's Discovery Object from a TLV containing the object
        /// </summary>
        /// <param name="discoveryObjectTLV">
        /// A byte array containing the TLV data encoding the Discovery Object
        /// </param>
        /// <param name="discoveryObject">
        /// OUTPUT: An instance of PIVDiscoveryObject containing the fields. 
        /// </param>
        /// <returns>The result of the process</returns>
        public static PIVAPIReturnCode ExtractDiscoveryObject(byte[] discoveryObjectTLV, out PIVDiscoveryObject discoveryObject)
        {
            PIVAPIReturnCode ret = PIVAPIReturnCode.CRYPT_OK;
            PIVDiscoveryObject discObject = null;

            try
            {
                // Null and empty input are both rejected before index 0 is read.
                if (discoveryObjectTLV == null || (discoveryObjectTLV != null && discoveryObjectTLV.Length == 0))
                {
                    throw new PIVAPIException("DiscoveryObjectTLV is invalid", PIVAPIReturnCode.CRYPT_ARGS_BAD);
                }

                // must start with a '4F'
                if (discoveryObjectTLV[0] != 0x4F)
                {
                    throw new PIVAPIException("The ASN1(1) format of the discovery object is invalid", PIVAPIReturnCode.CRYPT_ARGS_BAD);
                }

                // Obtain the AID
                KeyValuePair<byte, byte[]> result = new KeyValuePair<byte, byte[]>();

                int ptr = 0;

                // Parses the first entry and advances ptr to the offset right after it, where the
                // PIN usage entry must start.
                ASN1ReturnCode asn1Ret = ExtractDERTLVEntry(discoveryObjectTLV, discoveryObjectTLV.Length, ref result, ref ptr);
                if (asn1Ret != HSASN1DERUtils.ASN1ReturnCode.NO_ERROR)
                {
                    throw new HSASN1DERUtils.ASN1DERException("ExtractDERTLVEntry failed", asn1Ret);
                }

                // 5F 2F PIN Usage
                if ((discoveryObjectTLV[ptr] != 0x5F) || (discoveryObjectTLV[ptr + 1] != 0x2F))
                {
                    throw new HSASN1DERUtils.ASN1DERException("The ASN1(2) format of the discovery object is invalid", asn1Ret);
                }

                // Obtain the PIN Usage
                KeyValuePair<byte, byte[]> result2 = new KeyValuePair<byte, byte[]>();

                // The two-byte 0x5F 0x2F tag is handled by skipping its first byte, so the
                // extractor reads 0x2F as the tag. The extractor starts reading at the offset it
                // is given, so the sliced array is read from its start, not from ptr.
                int pinUsagePtr = 0;
                asn1Ret = ExtractDERTLVEntry(discoveryObjectTLV.Skip(ptr + 1).ToArray(), (discoveryObjectTLV.Length - (ptr + 1)), ref result2, ref pinUsagePtr);
                if (asn1Ret != HSASN1DERUtils.ASN1ReturnCode.NO_ERROR)
                {
                    throw new HSASN1DERUtils.ASN1DERException("ExtractDERTLVEntry failed", asn1Ret);
                }

                discObject = new PIVDiscoveryObject();

                discObject.AID = result.Value;
                // The PIN usage bytes are stored in reverse order from how they appear on the
                // card.
                discObject.PinUsage = result2.Value.Reverse().ToArray();
            }
            catch (Exception ex)
            {
                string stLogMessage = null;

                if (ex.GetType() == typeof(PIVAPIException))
                {
                    ret = ((PIVAPIException)ex).ReturnCode;
                    stLogMessage = $"PIV API Exception Occurred - {ex.Message}";
                }
                else
                {
                    // ASN.1 parse failures are reported as ASN1_DECODE_ERROR, which is distinct
                    // from GENERAL_EXCEPTION.
                    if (ex.GetType() == typeof(HSASN1DERUtils.ASN1DERException))
                    {
                        stLogMessage = $"ASN.1 Exception Occurred - {ex.Message}";
                        ret = PIVAPIReturnCode.ASN1_DECODE_ERROR;
                    }
                    else
                    {
                        ret = PIVAPIReturnCode.GENERAL_EXCEPTION;
                        stLogMessage = $"Exception Occurred - {ex.Message}.";
                    }
                }

                _logger.Error(stLogMessage);
            }
            finally
            {
                discoveryObject = discObject;
            }

            return ret;
        }

        /// <summary>
        /// The PIVAPIReturnCodeToCommonReturnCode converts a PIVAPIReturnCode to its corresponding HSUilts.CommonReturnCode analog
        /// </summary>
        /// <param name="pRes">
        /// The PIVAPIReturnCode to convert
        /// </param>
        /// <returns>
        /// The corresponding value from HSUilts.CommonReturnCode
        /// </returns>
        public static HSUtils.CommonReturnCode PIVAPIReturnCodeToCommonReturnCode(PIVAPIReturnCode pRes)
        {
            // Several unrelated PIV codes share one common code, so this mapping cannot be
            // reversed to recover the original value.
            HSUtils.CommonReturnCode cRes;

            switch (pRes)
            {
                case PIVAPIReturnCode.CRYPT_OK:
                    cRes = HSUtils.CommonReturnCode.NO_ERROR;
                    break;

                case PIVAPIReturnCode.CRYPT_ERROR:
                case PIVAPIReturnCode.CRYPT_NOT_SUPPORTED:
                    cRes = HSUtils.CommonReturnCode.ERR_How_you_gonna_recover_from_this;
                    break;

                case PIVAPIReturnCode.CRYPT_PARAM_ERROR:
                    cRes = HSUtils.CommonReturnCode.ERR_APPROVED_Mode_Violation;
                    break;

                case PIVAPIReturnCode.CRYPT_MEM_ERROR:
                case PIVAPIReturnCode.CRYPT_MEM_ALLOC_ERROR:
                    cRes = HSUtils.CommonReturnCode.ERR_Memory_problem;
                    break;

                case PIVAPIReturnCode.CRYPT_DATA4RNG_ERR:
                case PIVAPIReturnCode.CRYPT_KEY_HANDLE_ERROR:
                case PIVAPIReturnCode.PIV_SCARD_E_INVALID_HANDLE:
                    cRes = HSUtils.CommonReturnCode.ERR_Key_Handle_Invalid;
                    break;

                case PIVAPIReturnCode.CRYPT_RETRY_NEEDED:
                case PIVAPIReturnCode.PIV_SCARD_W_RESET_CARD:
                case PIVAPIReturnCode.PIV_SCARD_E_NOT_TRANSACTED:
                    cRes = HSUtils.CommonReturnCode.ERR_System_is_busy;
                    break;

                case PIVAPIReturnCode.CRYPT_IDENTIFIER_FORMAT_ERROR:
                    cRes = HSUtils.CommonReturnCode.ERR_Input_is_bad;
                    break;

                case (PIVAPIReturnCode.PIV_AUTHENTICATION_FAILURE_RETRIES_LEFT):
                case (PIVAPIReturnCode.PIV_AUTHENTICATION_FAILURE_RETRIES_EXHAUSTED):
                    cRes = HSUtils.CommonReturnCode.ERR_APPROVED_Mode_Violation;
                    break;

                case (PIVAPIReturnCode.PIV_INSUFFICIENT_BUFFER):
                    cRes = HSUtils.CommonReturnCode.ERR_Insufficient_Buffer;
                    break;

                case (PIVAPIReturnCode.PIV_SCARD_E_SHARING_VIOLATION):
                    cRes = HSUtils.CommonReturnCode.ERR_NETWORK_GENERAL;
                    break;

                case (PIVAPIReturnCode.PIV_SCARD_F_COMM_ERROR):
                case (PIVAPIReturnCode.PIV_SCARD_E_UNKNOWN_CARD):
                    cRes = HSUtils.CommonReturnCode.ERR_NETWORK_GENERAL;
                    break;

                case PIVAPIReturnCode.CRYPT_ARGS_BAD:
                    cRes = HSUtils.CommonReturnCode.ERR_Invalid_Parameter;
                    break;

                case (PIVAPIReturnCode.PIV_SCARD_E_NO_MEMORY):
                    cRes = HSUtils.CommonReturnCode.ERR_Memory_problem;
                    break;

                case (PIVAPIReturnCode.PIV_SCARD_W_REMOVED_CARD):
                case (PIVAPIReturnCode.CRYPT_ERROR_NOT_FOUND):
                    cRes = HSUtils.CommonReturnCode.ERR_ASN1_PROCESSING_ERROR;
                    break;

                case (PIVAPIReturnCode.PIV_SCARD_E_UNEXPECTED_RESPONSE):
                    cRes = HSUtils.CommonReturnCode.ERR_Unexpected_return_value;
                    break;

                case (PIVAPIReturnCode.PIV_SCARD_E_UNKNOWN_SW):
                    cRes = HSUtils.CommonReturnCode.ERR_Unknown_Encoding;
                    break;

                case (PIVAPIReturnCode.PIV_MEMORY_PROCESSING_ERROR):
                    cRes = HSUtils.CommonReturnCode.ERR_Out_of_Memory;
                    break;

                case (PIVAPIReturnCode.CRYPT_BUFFER_TOO_SMALL):
                case (PIVAPIReturnCode.PIV_SCARD_E_UNEXPECTED):
                    cRes = HSUtils.CommonReturnCode.ERR_Internal_proccess_failure;
                    break;

                case (PIVAPIReturnCode.PIV_SCARD_E_INVALID_VALUE):
                case (PIVAPIReturnCode.ASN1_ENCODE_ERROR):
                case (PIVAPIReturnCode.ASN1_DECODE_ERROR):
                case (PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND):
                    cRes = HSUtils.CommonReturnCode.ERR_ASN1_PROCESSING_ERROR;
                    break;

                case (PIVAPIReturnCode.PIV_STRING_CONVERSION_ERROR):
                    cRes = HSUtils.CommonReturnCode.ERR_ILLEGAL_FORMAT;
                    break;

                case (PIVAPIReturnCode.PIV_DATA_FORMAT_ERROR):
                    cRes = HSUtils.CommonReturnCode.ERR_ASN1_PROCESSING_ERROR;
                    break;

                case (PIVAPIReturnCode.GENERAL_EXCEPTION):
                    cRes = HSUtils.CommonReturnCode.ERR_General_Failure;
                    break;

                // Any code not listed, including values added to PIVAPIReturnCode later, maps to
                // ERR_ASN1_PROCESSING_ERROR.
                default:
                    cRes = HSUtils.CommonReturnCode.ERR_ASN1_PROCESSING_ERROR;
                    break;
            }

            return cRes;
        }
    }
}

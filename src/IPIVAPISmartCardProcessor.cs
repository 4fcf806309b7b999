using HSPIVAPIWrapper;
using HSSmartCardProcessor;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using static HSPIVAPIWrapper.PIVAPIWrapper;

namespace HSPIVCIVUtils
{
    /// <summary>
    /// The IPIVAPISmartCardProcessor 
    /// </summary>
    public interface IPIVAPISmartCardProcessor : ISCardProcessor
    {
        /// <summary>
        /// The Name of the active API Library
        /// </summary>
        string ActiveLibrary { get; }

        /// <summary>
        /// The GetCardContext method returns a list of containers on the device
        /// </summary>
        /// <param name="cardReaderName">
        /// The card reader name to interrogate
        /// </param>
        /// <param name="outContext">
        /// The out parameter containing an array of available containers
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GetCardContext(string cardReaderName, out byte[] outContext);


        /// <summary>
        /// The GetCardSerialNumber method returns a serial number of the card
        /// </summary>
        /// <param name="cardReaderName">
        /// The card reader name
        /// </param>
        /// <param name="outSerialNumber">
        /// The out parameter containing the serial number of the card
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GetCardSerialNumber(string cardReaderName, out byte[] outSerialNumber);

        /// <summary>
        /// The GetCardSerialNumber method returns a serial number of the card
        /// </summary>
        /// <param name="cardReaderName">
        /// The card reader name
        /// </param>
        /// <param name="outSerialNumber">
        /// The out parameter containing the serial number of the card
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GetCardSerialNumber(string cardReaderName, out string outSerialNumber);

        /// <summary>
        /// The ChangePin method changes the current PIN of the card based on the type of PIN passed
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the card
        /// </param>
        /// <param name="currentPin">
        /// The current PIN for the card
        /// </param>
        /// <param name="newPin">
        /// The new PIN to be used
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode ChangeAdminPin(string cardReaderName, byte[] currentPin, byte[] newPin);

        /// <summary>
        /// The UnblockUserPin method unblocks a user PIN that has been locked after 3 tries.  This procedure 
        /// requires the administrator key be available
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that contains the smart card
        /// </param>
        /// <param name="adminPin">
        /// The current admin pin of the card
        /// </param>
        /// <param name="newUserPin">
        /// The new User PIN of the card
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode UnblockUserPin(string cardReaderName, byte[] adminPin, byte[] newUserPin);

        /// <summary>
        /// The ChangePin method changes the current PIN of the card based on the type of PIN passed
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the card
        /// </param>
        /// <param name="currentPin">
        /// The current PIN for the card
        /// </param>
        /// <param name="newPin">
        /// The new PIN to be used
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode ChangeUserPin(string cardReaderName, byte[] currentPin, byte[] newPin);

        /// <summary>
        /// The VerifyAdminPin method verifies the specified administrator pin (remaining and maxumum retries)
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the card reader
        /// </param>
        /// <param name="currentPin">
        /// The current card pin
        /// </param>
        /// <param name="outRemainingRetries">
        /// an out parameter containing the remaining number of retries
        /// </param>
        /// <param name="outMaximumRetries">
        /// an out parameter containing the maximum number of retries
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode VerifyAdminPin(string cardReaderName, byte[] currentPin, out int outRemainingRetries, out int outMaximumRetries);

        /// <summary>
        /// The VerifyUserPin method verifies the specified user pin (remaining and maxumum retries)
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the card reader
        /// </param>
        /// <param name="currentPin">
        /// The current card pin
        /// </param>
        /// <param name="outRemainingRetries">
        /// an out parameter containing the remaining number of retries
        /// </param>
        /// <param name="outMaximumRetries">
        /// an out parameter containing the maximum number of retries
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode VerifyUserPin(string cardReaderName, byte[] currentPin, out int outRemainingRetries, out int outMaximumRetries);

        /// <summary>
        /// The LockUserPin method locks the user pin
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the card reader
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode LockUserPin(string cardReaderName);

        /// <summary>
        /// The GenerateKeyPairAndCSR method generates an asymmetric key of the specified size for the specified 
        /// CIV API key type.  The PIV applet on the smart card uses the cryptographic mechanism that is passed
        /// and creates a certificate signing request using the specified common domain name for inclusion
        /// on the CSR
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="userPin">
        /// The Smart Card User Pin 
        /// </param>
        /// <param name="keyType">
        /// The key type
        /// </param>
        /// <param name="cryptoGraphicMechanism">
        /// The cryptographic mechanism to use in creating the CSR
        /// </param>
        /// <param name="commonDomainName">
        /// The common domain name to include in the CSR
        /// </param>
        /// <param name="outCSR">
        /// An out parameter containing the bytes of the CSR
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GenerateKeyPairAndCSR(string cardReaderName, byte[] userPin, PIVKeyType keyType, AlgoId cryptoGraphicMechanism, string commonDomainName, out byte[] outCSR);

        /// <summary>
        /// The ImportX509Certificate method writes the specified certificate in the specified format to the key type
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="userPin">
        /// The Smart Card User Pin 
        /// </param>
        /// <param name="keyType">
        /// The key type
        /// </param>
        /// <param name="format">
        /// The format of the certificate
        /// </param>
        /// <param name="certData">
        /// The certificate data
        /// </param>
        /// <returns>The result of the process</returns>
        PIVAPIReturnCode ImportX509Certificate(string cardReaderName, byte[] userPin, PIVKeyType keyType, CertFormat format, byte[] certData);

        /// <summary>
        /// The GetX509Certificate retrieves the certificate for the specified PIV key type and converts the ASN.1 bytes
        /// of the certificate to an instance of X509Certificate2
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="keyType">
        /// The key type
        /// </param>
        /// <param name="outCertificateData">
        /// An out parameter containing the bytes of the certificate
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GetX509Certificate(string cardReaderName, PIVKeyType keyType, out byte[] outCertificateData);

        /// <summary>
        /// The GetX509Certificate retrieves the certificate for the specified PIV key type and converts the ASN.1 bytes
        /// of the certificate to an instance of X509Certificate2
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="keyType">
        /// The key type
        /// </param>
        /// <param name="outCertificate">
        /// The bytes of the certificate
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GetX509Certificate(string cardReaderName, PIVKeyType keyType, out X509Certificate2 outCertificate);

        /// <summary>
        /// The GetAllX509Certificates method populates a Dictionary of all present certificates
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="outCertificates">
        /// The dictionary of X509Certificate2 certificates
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GetAllX509Certificates(string cardReaderName, out Dictionary<string, byte[]> outCertificates);

        /// <summary>
        /// The GetAllX509Certificates method populates a Dictionary of all present certificates
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="outCertificates">
        /// The dictionary of 509Certificate2 certificates
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode GetAllX509Certificates(string cardReaderName, out Dictionary<string, X509Certificate2> outCertificates);

        /// <summary>
        /// The GetDiscoveryObject method obtains the Discovery Object for the PIV applet on the smart card
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="discoveryObject">
        /// OUTPUT: An instance of PIVDiscoveryObject containing the fields. 
        /// </param>
        /// <returns>The result of the process</returns>
        PIVAPIReturnCode GetDiscoveryObject(string cardReaderName, out PIVDiscoveryObject discoveryObject);

        /// <summary>
        /// The SetDiscoveryObjectPinPolicy method sets the PIN policy in the Discovery Object
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="adminPin">
        /// The admin pin of the Smart Card
        /// </param>
        /// <param name="pinPolicy">
        /// The PIN policy to set
        /// </param>
        /// <returns>The result of the process</returns>
        PIVAPIReturnCode SetDiscoveryObjectPinPolicy(string cardReaderName, byte[] adminPin, ushort pinPolicy);

        /// <summary>
        /// The DeleteKeyAndAssociatedContent method deletes the key in the specified key type slot and/or deletes the 
        /// certificate in the specified key type slot
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that contains the card to delete from
        /// </param>
        /// <param name="userPin">
        /// The Smart Card User Pin 
        /// </param>
        /// <param name="keyType">
        /// The key type.
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode DeleteKeyAndAssociatedContent(string cardReaderName, byte[] userPin, PIVKeyType keyType);

        /// <summary>
        /// The DeleteAllCardContent method deletes the all keys and all certificates, as well as the registered One
        /// Time Card Update key
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that contains the card to delete from
        /// </param>
        /// <param name="userPin">
        /// The Smart Card User Pin
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode DeleteAllCardContent(string cardReaderName, byte[] userPin);

        /// <summary>
        /// The MoveKeyAndAssociatedContent method moves the key, the key attributes and the certificate to the
        /// destination key type
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that contains the key and other content to move
        /// </param>
        /// <param name="userPin">
        /// The Smart Card User Pin 
        /// </param>
        /// <param name="source">
        /// The source key type
        /// </param>
        /// <param name="destination">
        /// The destination key type
        /// </param>
        /// <returns>
        /// The result of the process
        /// </returns>
        PIVAPIReturnCode MoveKeyAndAssociatedContent(string cardReaderName, byte[] userPin, PIVKeyType source, PIVKeyType destination);

        /// <summary>
        /// The ValidateCardContent method entails validation that:
        /// 1) The active authentication key and associated certificate are present
        /// 2) The CardHolder UUID data element of the CHUID container is present
        /// 
        /// further the CardHolder UUID element needs to be populated with all zeros or contain a binary
        /// representation of a version 4 UUID with the correct bits for “4” present as the version.  This
        /// ensures the card is a PIIV card and not a FASCN card. 
        /// </summary>
        /// <returns>The instance of PIVCardContentValidity.  If the return value is UNSUPPORTED or ERROR, consult the GetLastError value for details</returns>
        PIVCardContentValidity ValidateCardContent(string cardReaderName);
    }
}

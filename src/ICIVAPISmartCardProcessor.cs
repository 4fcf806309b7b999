using HSPIVAPIWrapper;
using System.Security.Cryptography.X509Certificates;
using static HSPIVAPIWrapper.PIVAPIWrapper;

namespace HSPIVCIVUtils
{
    /// <summary>
    /// Extends the PIV processor with overloads that take CIVKeyType in place of PIVKeyType.
    /// Implementations must supply both the PIV and the CIV forms of the key, certificate, delete
    /// and move operations. Both ImportX509Certificate overloads here differ only in whether the
    /// certificate data arrives as a string or as bytes, and both GetX509Certificate overloads
    /// differ only in returning raw bytes or an X509Certificate2.
    /// </summary>
    public interface ICIVAPISmartCardProcessor : IPIVAPISmartCardProcessor
    {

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
        PIVAPIReturnCode GenerateKeyPairAndCSR(string cardReaderName, byte[] userPin, CIVKeyType keyType, AlgoId cryptoGraphicMechanism, string commonDomainName, out byte[] outCSR);

        /// <summary>
        /// The ImportX509Certificate method writes the specified certificate in the specified format to the key type
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="userPin">
        /// The Smart Card User Pin 
        /// </param>
        ///  <param name="keyType">
        /// The key type
        /// </param>
        /// <param name="format">
        /// The format of the certificate
        /// </param>
        ///  <param name="certData">
        /// The certificate data
        /// </param>
        /// <returns>The result of the process</returns>
        PIVAPIReturnCode ImportX509Certificate(string cardReaderName, byte[] userPin, CIVKeyType keyType, CertFormat format, string certData);

        /// <summary>
        /// The ImportX509Certificate method writes the specified certificate in the specified format to the key type
        /// </summary>
        /// <param name="cardReaderName">
        /// The name of the reader that houses the smart card
        /// </param>
        /// <param name="userPin">
        /// The Smart Card User Pin 
        /// </param>
        ///  <param name="keyType">
        /// The key type
        /// </param>
        /// <param name="format">
        /// The format of the certificate
        /// </param>
        ///  <param name="certData">
        /// The certificate data
        /// </param>
        /// <returns>The result of the process</returns>
        PIVAPIReturnCode ImportX509Certificate(string cardReaderName, byte[] userPin, CIVKeyType keyType, CertFormat format, byte[] certData);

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
        PIVAPIReturnCode GetX509Certificate(string cardReaderName, CIVKeyType keyType, out X509Certificate2 outCertificate);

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
        PIVAPIReturnCode GetX509Certificate(string cardReaderName, CIVKeyType keyType, out byte[] outCertificateData);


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
        PIVAPIReturnCode DeleteKeyAndAssociatedContent(string cardReaderName, byte[] userPin, CIVKeyType keyType);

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
        PIVAPIReturnCode MoveKeyAndAssociatedContent(string cardReaderName, byte[] userPin, CIVKeyType source, CIVKeyType destination);
    }
}

using HSPIVAPIWrapper;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace HSPIVCIVUtils.Tests
{
    public class PIVAPICSRBuilderTests
    {
        [Theory]
        [InlineData(AlgoId.RSA2048)]
        [InlineData(AlgoId.RSA1024)]
        public void GenerateCSR_CardSignedRequestVerifiesWithCardKey(AlgoId algoId)
        {
            PIVAPIWrapper card = new PIVAPIWrapper("Reader A");
            uint handle = 0;
            PIVCIVUtils.ConnectToLocalReader(card, true, "Reader A", ref handle);
            card.GenerateKeyPair(handle, algoId, PIVKeyType.DIGITAL_SIGNATURE, out byte[] publicKey);
            SCardSession session = new SCardSession() { PIVAPI = new PIVP3API() { CardHandle = handle } };

            new PIVAPICSRBuilder(card, session).GenerateCSR("CN=Jane Doe", publicKey, PIVKeyType.DIGITAL_SIGNATURE, algoId, out byte[] csr);

            CertificateRequest request = CertificateRequest.LoadSigningRequest(csr, HashAlgorithmName.SHA256);
            Assert.Equal("CN=Jane Doe", request.SubjectName.Name);
            RSAParameters key = request.PublicKey.GetRSAPublicKey().ExportParameters(false);
            // The card's key object ends with 81 L modulus 82 03 exponent.
            Assert.EndsWith(Hex(key.Modulus) + "8203" + Hex(key.Exponent), Hex(publicKey));
        }

        [Fact]
        public void GenerateCSR_WithoutCardOrKey_GivesNoRequest()
        {
            PIVAPIWrapper card = new PIVAPIWrapper("Reader A");
            uint handle = 0;
            PIVCIVUtils.ConnectToLocalReader(card, true, "Reader A", ref handle);
            card.GenerateKeyPair(handle, AlgoId.RSA2048, PIVKeyType.DIGITAL_SIGNATURE, out byte[] publicKey);

            new PIVAPICSRBuilder().GenerateCSR("CN=Jane Doe", publicKey, PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA2048, out byte[] unsigned);
            Assert.Null(unsigned);

            SCardSession session = new SCardSession() { PIVAPI = new PIVP3API() { CardHandle = handle } };
            new PIVAPICSRBuilder(card, session).GenerateCSR("CN=Jane Doe", new byte[0], PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA2048, out byte[] keyless);
            Assert.Null(keyless);
        }

        private static string Hex(byte[] bytes)
        {
            return System.Convert.ToHexString(bytes);
        }
    }
}

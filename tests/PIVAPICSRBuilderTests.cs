/*
 * Checks that PIVAPICSRBuilder turns a card public key object and a subject name into a PKCS#10
 * request signed through the card, and that it returns a null request with an error code when the
 * builder, key, name or card answer is unusable. Each test connects a PIVAPIWrapper to "Reader A",
 * generates a key pair to get the card's key object, and gives the builder an SCardSession whose
 * PIVAPI handle is that connection handle. AnsweringCard replaces the card's signing step so bad
 * card answers can be fed to the builder directly.
 */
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
            // The handle starts at 0 and is filled in by the connect call; the session built next
            // reuses it.
            PIVCIVUtils.ConnectToLocalReader(card, true, "Reader A", ref handle);
            card.GenerateKeyPair(handle, algoId, PIVKeyType.DIGITAL_SIGNATURE, out byte[] publicKey);
            SCardSession session = new SCardSession() { PIVAPI = new PIVP3API() { CardHandle = handle } };

            new PIVAPICSRBuilder(card, session).GenerateCSR("CN=Jane Doe", publicKey, PIVKeyType.DIGITAL_SIGNATURE, algoId, out byte[] csr);

            // LoadSigningRequest with default options throws unless the request's signature
            // verifies against the public key inside it, so a card signature made with another key
            // fails the test here.
            CertificateRequest request = CertificateRequest.LoadSigningRequest(csr, HashAlgorithmName.SHA256);
            Assert.Equal("CN=Jane Doe", request.SubjectName.Name);
            // The modulus and exponent read back from the request are compared, as hex text, with
            // the tail of the card's key object.
            RSAParameters key = request.PublicKey.GetRSAPublicKey().ExportParameters(false);
            // The card's key object ends with 81 L modulus 82 03 exponent.
            Assert.EndsWith(Hex(key.Modulus) + "8203" + Hex(key.Exponent), Hex(publicKey));
        }

        [Fact]
        public void GenerateCSR_WithoutCardKeyOrName_GivesNoRequestAndAnError()
        {
            PIVAPIWrapper card = new PIVAPIWrapper("Reader A");
            uint handle = 0;
            PIVCIVUtils.ConnectToLocalReader(card, true, "Reader A", ref handle);
            card.GenerateKeyPair(handle, AlgoId.RSA2048, PIVKeyType.DIGITAL_SIGNATURE, out byte[] publicKey);

            // A builder made with no card or session is expected to refuse at once.
            Assert.Equal(PIVAPIReturnCode.ARGUMENT_INVALID,
                new PIVAPICSRBuilder().GenerateCSR("CN=Jane Doe", publicKey, PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA2048, out byte[] unsigned));
            Assert.Null(unsigned);

            SCardSession session = new SCardSession() { PIVAPI = new PIVP3API() { CardHandle = handle } };
            PIVAPICSRBuilder builder = new PIVAPICSRBuilder(card, session);
            // An empty key object is refused the same way as a missing card.
            Assert.Equal(PIVAPIReturnCode.ARGUMENT_INVALID,
                builder.GenerateCSR("CN=Jane Doe", new byte[0], PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA2048, out byte[] keyless));
            Assert.Null(keyless);

            // A key object with an exponent and no modulus.
            byte[] exponentOnly = { 0x7F, 0x49, 0x05, 0x82, 0x03, 0x01, 0x00, 0x01 };
            // Without a modulus no RSA key can be built, so the expected code matches the other
            // argument failures.
            Assert.Equal(PIVAPIReturnCode.ARGUMENT_INVALID,
                builder.GenerateCSR("CN=Jane Doe", exponentOnly, PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA2048, out byte[] modulusless));
            Assert.Null(modulusless);

            // A null subject name is expected to give GENERAL_EXCEPTION rather than
            // ARGUMENT_INVALID.
            Assert.Equal(PIVAPIReturnCode.GENERAL_EXCEPTION,
                builder.GenerateCSR(null, publicKey, PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA2048, out byte[] nameless));
            Assert.Null(nameless);
        }

        /// <summary>
        /// Both answers come back with CRYPT_OK, so the error must come from reading the answer:
        /// the first has a signature tag of length zero, the second claims five bytes after 7C but
        /// has only one.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x7C, 0x02, 0x82, 0x00 }, PIVAPIReturnCode.GENERAL_EXCEPTION)]
        [InlineData(new byte[] { 0x7C, 0x05, 0x82 }, PIVAPIReturnCode.INVALID_RESPONSE)]
        public void GenerateCSR_CardAnswerWithoutSignature_GivesNoRequestAndAnError(byte[] answer, PIVAPIReturnCode expected)
        {
            PIVAPIWrapper card = new AnsweringCard(answer);
            uint handle = 0;
            PIVCIVUtils.ConnectToLocalReader(card, true, "Reader A", ref handle);
            // AnsweringCard only overrides Crypt, so key generation still runs through the base
            // wrapper and yields a usable key object.
            card.GenerateKeyPair(handle, AlgoId.RSA1024, PIVKeyType.DIGITAL_SIGNATURE, out byte[] publicKey);
            SCardSession session = new SCardSession() { PIVAPI = new PIVP3API() { CardHandle = handle } };

            Assert.Equal(expected,
                new PIVAPICSRBuilder(card, session).GenerateCSR("CN=Jane Doe", publicKey, PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA1024, out byte[] csr));
            Assert.Null(csr);
        }

        /// <summary>
        /// A card that answers every signing request with the given bytes.
        /// </summary>
        private class AnsweringCard : PIVAPIWrapper
        {
            private readonly byte[] _answer;

            public AnsweringCard(byte[] answer) : base("Reader A")
            {
                _answer = answer;
            }

            public override PIVAPIReturnCode Crypt(uint cardHandle, AlgoId algoId, PIVKeyType keyType, byte[] data, uint dataLength,
                ref byte[] buffer, ref uint bufferLength)
            {
                // The answer is copied into the caller's buffer whatever data was passed; CopyTo
                // throws if that buffer is shorter than the answer.
                _answer.CopyTo(buffer, 0);
                bufferLength = (uint)_answer.Length;
                return PIVAPIReturnCode.CRYPT_OK;
            }
        }

        /// <summary>
        /// Hex text turns byte-sequence checks into string checks, so Assert.EndsWith can compare
        /// key parts.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return System.Convert.ToHexString(bytes);
        }
    }
}

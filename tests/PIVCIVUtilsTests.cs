/*
 * Exercises the static PIVCIVUtils helpers on hand-built byte sequences and on a PIVAPIWrapper set
 * up with named readers. The TLV tests pin exact byte layouts and the error code for each
 * malformed input, and the reader tests follow the order a caller uses: list readers, connect by
 * name to get a handle, then select the PIV applet on that handle. Every failure case also checks
 * that the out value is left null or the handle reset.
 */
using HSPIVAPIWrapper;
using HSUtils;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace HSPIVCIVUtils.Tests
{
    public class PIVCIVUtilsTests
    {
        /// <summary>
        /// Eleven bytes, matching the 0x0B length written before it in the discovery object test.
        /// </summary>
        private static readonly byte[] Aid = { 0xA0, 0x00, 0x00, 0x03, 0x08, 0x00, 0x00, 0x10, 0x00, 0x01, 0x00 };

        [Fact]
        public void CreateAuthenticatorTLV_WrapsChallengeAndTypeInTemplate()
        {
            byte[] challenge = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

            Assert.Equal(PIVAPIReturnCode.CRYPT_OK, PIVCIVUtils.CreateAuthenticatorTLV(challenge, new byte[] { 0x07 }, out byte[] template));

            // Length 0x15 is 21: 2 header bytes plus 16 for the 81 challenge field, and 3 for the
            // 83 01 07 type field.
            byte[] expected = new byte[] { 0x67, 0x15, 0x81, 0x10 }.Concat(challenge).Concat(new byte[] { 0x83, 0x01, 0x07 }).ToArray();
            Assert.Equal(expected, template);
        }

        [Fact]
        public void CreateAuthenticatorTLV_RefusesEmptyChallenge()
        {
            Assert.Equal(PIVAPIReturnCode.CRYPT_ARGS_BAD, PIVCIVUtils.CreateAuthenticatorTLV(new byte[0], new byte[] { 0x07 }, out byte[] template));
            Assert.Null(template);
        }

        [Fact]
        public void ExtractDiscoveryObject_ReadsAidAndPinPolicy()
        {
            byte[] tlv = new byte[] { 0x4F, 0x0B }.Concat(Aid).Concat(new byte[] { 0x5F, 0x2F, 0x02, 0x40, 0x10 }).ToArray();

            Assert.Equal(PIVAPIReturnCode.CRYPT_OK, PIVCIVUtils.ExtractDiscoveryObject(tlv, out PIVDiscoveryObject discovery));

            Assert.Equal(Aid, discovery.AID);
            // The two policy bytes 40 10 come back reversed in PinUsage, while PinPolicyMode reads
            // them with the first byte high, giving 0x4010.
            Assert.Equal(new byte[] { 0x10, 0x40 }, discovery.PinUsage);
            Assert.Equal(0x4010, discovery.PinPolicyMode);
        }

        /// <summary>
        /// The first case does not start with tag 4F and is refused as a bad argument; the second
        /// has tag 5F 30 where 5F 2F is expected; the third claims five AID bytes but carries one.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x30, 0x02, 0x40, 0x10 }, PIVAPIReturnCode.CRYPT_ARGS_BAD)]
        [InlineData(new byte[] { 0x4F, 0x01, 0xA0, 0x5F, 0x30, 0x02, 0x40, 0x10 }, PIVAPIReturnCode.ASN1_DECODE_ERROR)]
        [InlineData(new byte[] { 0x4F, 0x05, 0xA0 }, PIVAPIReturnCode.ASN1_DECODE_ERROR)]
        public void ExtractDiscoveryObject_RefusesMalformedObject(byte[] tlv, PIVAPIReturnCode expected)
        {
            Assert.Equal(expected, PIVCIVUtils.ExtractDiscoveryObject(tlv, out PIVDiscoveryObject discovery));
            Assert.Null(discovery);
        }

        /// <summary>
        /// One code from each group is mapped, and YOU_ARE_DUMB is expected to land on
        /// ERR_ASN1_PROCESSING_ERROR.
        /// </summary>
        [Theory]
        [InlineData(PIVAPIReturnCode.CRYPT_OK, CommonReturnCode.NO_ERROR)]
        [InlineData(PIVAPIReturnCode.CRYPT_ARGS_BAD, CommonReturnCode.ERR_Invalid_Parameter)]
        [InlineData(PIVAPIReturnCode.PIV_SCARD_E_INVALID_HANDLE, CommonReturnCode.ERR_Key_Handle_Invalid)]
        [InlineData(PIVAPIReturnCode.PIV_INSUFFICIENT_BUFFER, CommonReturnCode.ERR_Insufficient_Buffer)]
        [InlineData(PIVAPIReturnCode.GENERAL_EXCEPTION, CommonReturnCode.ERR_General_Failure)]
        [InlineData(PIVAPIReturnCode.YOU_ARE_DUMB, CommonReturnCode.ERR_ASN1_PROCESSING_ERROR)]
        public void PIVAPIReturnCodeToCommonReturnCode_MapsEachGroup(PIVAPIReturnCode code, CommonReturnCode expected)
        {
            Assert.Equal(expected, PIVCIVUtils.PIVAPIReturnCodeToCommonReturnCode(code));
        }

        [Fact]
        public void GetLocallyAttachedReaders_ListsEveryReaderByFullName()
        {
            // The wrapper is built with the reader names it reports, and the list is expected in
            // that order.
            PIVAPIReturnCode ret = PIVCIVUtils.GetLocallyAttachedReaders(new PIVAPIWrapper("Reader A", "Reader B"), true, out List<string> readers);

            Assert.Equal(PIVAPIReturnCode.CRYPT_OK, ret);
            Assert.Equal(new[] { "Reader A", "Reader B" }, readers);
        }

        [Fact]
        public void GetLocallyAttachedReaders_WithNoReaders_ReportsNotFound()
        {
            // With no readers the call gives CRYPT_ERROR_NOT_FOUND and a null list instead of an
            // empty one.
            PIVAPIReturnCode ret = PIVCIVUtils.GetLocallyAttachedReaders(new PIVAPIWrapper(), true, out List<string> readers);

            Assert.Equal(PIVAPIReturnCode.CRYPT_ERROR_NOT_FOUND, ret);
            Assert.Null(readers);
        }

        [Fact]
        public void ConnectToLocalReader_ConnectsToListedReaderAndRefusesBlankName()
        {
            PIVAPIWrapper card = new PIVAPIWrapper("Reader A", "Reader B");
            PIVCIVUtils.GetLocallyAttachedReaders(card, true, out List<string> readers);
            uint handle = 0;

            // readers[1] is "Reader B"; a successful connect must leave a nonzero handle.
            Assert.Equal(PIVAPIReturnCode.CRYPT_OK, PIVCIVUtils.ConnectToLocalReader(card, true, readers[1], ref handle));
            Assert.NotEqual(0u, handle);

            // The handle still holds the earlier nonzero value, so getting 0 back shows a blank
            // reader name clears it rather than leaving it untouched.
            Assert.Equal(PIVAPIReturnCode.CRYPT_ARGS_BAD, PIVCIVUtils.ConnectToLocalReader(card, true, " ", ref handle));
            Assert.Equal(0u, handle);
        }

        [Fact]
        public void InitializePIVApplet_SelectsPivAppletAndNoOther()
        {
            PIVAPIWrapper card = new PIVAPIWrapper("Reader A");
            uint handle = 0;
            PIVCIVUtils.ConnectToLocalReader(card, true, "Reader A", ref handle);

            Assert.Equal(PIVAPIReturnCode.CRYPT_OK, PIVCIVUtils.InitializePIVApplet(card, handle));
            // After the PIV applet is selected, an AID that is not the PIV one is expected to be
            // reported as not found.
            Assert.Equal(PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND,
                PIVCIVUtils.SelectCardApplication(card, handle, new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x97 }));
        }
    }
}

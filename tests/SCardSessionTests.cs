/*
 * Pins the exact text DumpSessionDetails produces for an empty session and for one with every
 * section set. Lines are separated by "\n", handles and the data value print as eight upper-case
 * hex digits in parentheses, and a section's lines appear only when that part of the session is
 * set.
 */
using HSWinSCard;
using System;
using Xunit;

namespace HSPIVCIVUtils.Tests
{
    public class SCardSessionTests
    {
        [Fact]
        public void DumpSessionDetails_EmptySessionGivesModeLineOnly()
        {
            // A new session has mode UNKNOWN and no WinSCard, PIVAPI or Data section.
            Assert.Equal("Mode: UNKNOWN\n", new SCardSession().DumpSessionDetails());
        }

        [Fact]
        public void DumpSessionDetails_ShowsEachSetSection()
        {
            SCardSession session = new SCardSession()
            {
                Mode = PIVProcessorSessionMode.PIVAPI,
                WinSCard = new WinSCardSession() { Context = new IntPtr(0x1234), CardHandle = new IntPtr(0xABCD), ActiveProtocol = SCardPreferredProtocols.T1 },
                PIVAPI = new PIVP3API() { CardHandle = 0xFFFFFFFE, SecureMessagingEnabled = true },
                Data = 42
            };

            // The login line reads False though it is never set, and Data 42 prints with its type
            // name and as 0x0000002A.
            Assert.Equal(
                "Mode: PIVAPI\n" +
                "Established Context: (0x00001234)\n" +
                "Card Handle: (0x0000ABCD)\n" +
                "Active Protocol: T1\n" +
                "PIV API Card Handle: (0xFFFFFFFE)\n" +
                "Secure Messaging Enable: True\n" +
                "Session logged into applet (when established): False\n" +
                "Data Object Present type: System.Int32 address: (0x0000002A)\n",
                session.DumpSessionDetails());
        }
    }
}

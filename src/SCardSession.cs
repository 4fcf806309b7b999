/*
 * Groups what describes one smart card session: the WinSCard context, card handle and protocol, a
 * PIV API handle with its flags, the mode and options, and a payload of any type.
 * DumpSessionDetails turns whichever of these parts are set into a newline-separated text report.
 */
using HSWinSCard;
using System;
using System.Runtime.CompilerServices;

namespace HSPIVCIVUtils
{
    public class WinSCardSession
    {
        public IntPtr Context { get; set; }
        public IntPtr CardHandle { get; set; }
        public SCardPreferredProtocols ActiveProtocol { get; set; }
    }

    public class PIVP3API
    {
        public uint CardHandle { get; set; }
        public bool SecureMessagingEnabled { get; set; }
        public bool LoggedIntoPIVApplet { get; set; }
    }

    public class SCardSession
    {
        public SCardSession() { }
        public WinSCardSession WinSCard { get; set; }     // winsmart card api session/context/port object
        public PIVP3API PIVAPI { get; set; }
        public PIVProcessorSessionMode Mode { get; set; } // manually set how you want to instantiate the PIV Session

        public PIVSessionOptions Options { get; set; }    // DIRECT, APDU, PIVAPI, PIVAPIEXCLUSIVE instance options

        public Object Data { get; set; }


        /// <summary>
        /// Builds the report by appending lines. The WinSCard, PIV API and Data sections appear
        /// only when those properties are non-null, so the Mode line is the only line always
        /// present.
        /// </summary>
        public String DumpSessionDetails()
        {
            String mydump = String.Empty;

            mydump = String.Format("Mode: " + this.Mode.ToString() + "\n");
            if (this.WinSCard != null)
            {
                // Handles are printed as eight upper-case hex digits; for example, 26 becomes
                // (0x0000001A).
                mydump += String.Format("Established Context: (0x{0:X8})\n", (Int32)this.WinSCard.Context);
                mydump += String.Format("Card Handle: (0x{0:X8})\n", (Int32)this.WinSCard.CardHandle);
                mydump += String.Format("Active Protocol: {0}\n", this.WinSCard.ActiveProtocol);

            }
            if (this.PIVAPI != null)
            {

                mydump += String.Format("PIV API Card Handle: (0x{0:X8})\n", (Int32)this.PIVAPI.CardHandle);
                mydump += String.Format("Secure Messaging Enable: {0}\n", this.PIVAPI.SecureMessagingEnabled);
                mydump += String.Format("Session logged into applet (when established): {0}\n", this.PIVAPI.LoggedIntoPIVApplet);


            }
            if (this.Data != null)
            {
                // An Int32 payload prints its own value. Any other object prints its identity hash
                // from RuntimeHelpers.GetHashCode, which ignores an overridden GetHashCode.
                Int32 dataId = (this.Data is Int32) ? (Int32)this.Data : RuntimeHelpers.GetHashCode(this.Data);
                mydump += String.Format("Data Object Present type: {0} address: (0x{1:X8})\n", this.Data.GetType(), dataId);
            }

            return mydump;

        }

    }
}

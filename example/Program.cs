// Example: lists the readers, connects to the first, selects the PIV applet and has the card
// sign a certificate request, through HSPIVCIVUtils and the simulated card in stubs/.
using HSPIVAPIWrapper;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace HSPIVCIVUtils.Example
{
    class Program
    {
        /// <summary>
        /// Main returns 2 on bad usage, 1 when a step fails and 0 once the request is written. The
        /// steps must run in this order: list the readers, connect to get a card handle, select the
        /// applet, make the key, then build the request with that handle.
        /// </summary>
        static int Main(string[] args)
        {
            // Only messages at Error level or above are written to the console, so the libraries'
            // lower-level logging is dropped.
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Error).WriteToConsole());

            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example \"CN=common name\" request.csr");
                return 2;
            }

            // The simulated card reports these two names as its attached readers.
            PIVAPIWrapper card = new PIVAPIWrapper("Example Reader 0", "Example Reader 1");

            PIVAPIReturnCode ret = PIVCIVUtils.GetLocallyAttachedReaders(card, true, out List<string> readers);
            if (ret != PIVAPIReturnCode.CRYPT_OK)
            {
                return Fail("GetLocallyAttachedReaders", ret);
            }

            uint cardHandle = 0;
            // ConnectToLocalReader fills cardHandle, and every later call on the card passes it
            // back.
            ret = PIVCIVUtils.ConnectToLocalReader(card, true, readers[0], ref cardHandle);
            if (ret != PIVAPIReturnCode.CRYPT_OK)
            {
                return Fail("ConnectToLocalReader", ret);
            }

            ret = PIVCIVUtils.InitializePIVApplet(card, cardHandle);
            if (ret != PIVAPIReturnCode.CRYPT_OK)
            {
                return Fail("InitializePIVApplet", ret);
            }

            // The key is made in the DIGITAL_SIGNATURE slot as RSA 2048. The same slot and
            // algorithm go to GenerateCSR along with the returned public key object, so the card
            // signs with the key it just made.
            ret = card.GenerateKeyPair(cardHandle, AlgoId.RSA2048, PIVKeyType.DIGITAL_SIGNATURE, out byte[] publicKey);
            if (ret != PIVAPIReturnCode.CRYPT_OK)
            {
                return Fail("GenerateKeyPair", ret);
            }

            // The session carries the same card handle, in PIVAPI mode.
            SCardSession session = new SCardSession()
            {
                Mode = PIVProcessorSessionMode.PIVAPI,
                PIVAPI = new PIVP3API() { CardHandle = cardHandle }
            };
            ret = new PIVAPICSRBuilder(card, session).GenerateCSR(args[0], publicKey, PIVKeyType.DIGITAL_SIGNATURE, AlgoId.RSA2048, out byte[] csr);
            // NO_OP has the same value, 0, as CRYPT_OK, so this is the success test. A null csr is
            // treated as a failure even when the code is 0.
            if (ret != PIVAPIReturnCode.NO_OP || csr == null)
            {
                return Fail("GenerateCSR", ret);
            }

            File.WriteAllBytes(args[1], csr);
            // The session details are printed only after the request file has been written.
            Console.Write(session.DumpSessionDetails());
            return 0;
        }

        /// <summary>
        /// Fail reports which step failed and its return code on standard error, then gives the
        /// exit code 1.
        /// </summary>
        private static int Fail(string step, PIVAPIReturnCode ret)
        {
            Console.Error.WriteLine($"{step} failed: {ret}");
            return 1;
        }
    }
}

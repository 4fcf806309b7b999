/*
 * Holds a discovery object's AID and PIN usage bytes; the policy mode reads two usage bytes.
 */
using System;

namespace HSPIVCIVUtils
{
    public class PIVDiscoveryObject
    {
        public Byte[] AID { get; set; }
        public Byte[] PinUsage { get; set; }

        public ushort PinPolicyMode
        {
            get
            {
                // Reads in host byte order and needs at least two bytes in PinUsage.
                return BitConverter.ToUInt16(PinUsage, 0);
            }
        }
    }
}

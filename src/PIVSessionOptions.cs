namespace HSPIVCIVUtils
{
    /// <summary>
    /// Every nonzero value is a distinct bit.
    /// </summary>
    public enum PIVSessionOptions
    {
        NONE = 0,
        ININT_PIV_APPLET = 1,           // Attempt selection of Intercede PIV Applet (default is to use PIV Applet only)
        PIV_APPLET_LOGIN = 2            // Attempt login to PIV Applet
    }
}

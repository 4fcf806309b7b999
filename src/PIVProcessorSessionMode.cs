namespace HSPIVCIVUtils
{
    /// <summary>
    /// Every nonzero value is a distinct bit.
    /// </summary>
    public enum PIVProcessorSessionMode
    {
        UNKNOWN = 0,
        WINSCARD = 1,                   // Winscard library
        PIVAPI = 2,                     // PIVAPI library in any mode    
        SPECIFIC = 4,                   // PIVAPI Non Native Minidriver - Interoperability Mode
        SECURE = 8                      // CIV API...for backwards compatibility only
    }
}

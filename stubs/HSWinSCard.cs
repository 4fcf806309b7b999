// Stand-in for the maker's HSWinSCard library (PC/SC), which is not available here: only the
// type that HSPIVCIVUtils names.
namespace HSWinSCard
{
    /// <summary>
    /// The PC/SC card protocols.
    /// </summary>
    public enum SCardPreferredProtocols
    {
        UNDEFINED = 0,
        T0 = 1,
        T1 = 2,
        RAW = 4
    }
}

using HSPIVAPIWrapper;
using static HSPIVAPIWrapper.PIVAPIWrapper;

namespace HSPIVCIVUtils
{
    /// <summary>
    /// Instance form of the reader helpers. Unlike the static versions in PIVCIVUtils, these take
    /// no wrapper argument.
    /// </summary>
    public interface IPIVCIVUtils
    {
        /// <summary>
        /// The ConnectToLocalReader method connects to a PIVAPI smart card reader with the specified name
        /// </summary>
        /// <param name="sharedConnection">
        /// A flag indicating whether the PIVAPI connection should be exclusive or shared with other applications
        /// </param>
        /// <param name="readerName">
        /// The name of the reader to connect with
        /// </param>
        /// <param name="outCardHandle">
        /// An out parameter containing an opaque handle for use during the session. This handle is all ways valid even if the call fails.  
        /// If the call fails _CIV_InvalidHandle will be returned
        /// </param>
        /// <returns></returns>
        PIVAPIReturnCode ConnectToLocalReader(bool sharedConnection, string readerName, ref uint outCardHandle);

        /// <summary>
        /// The GetLocallyAttachedReaders method connects to PIVAPI for the sole purpose of enumerating the available
        /// smart card readers attached to the current machine.
        /// </summary>
        /// <param name="sharedConnection">
        /// A flag indicating whether the PIVAPI connection should be exclusive or shared with other applications
        /// </param>
        /// <param name="outAvailableReaders">
        /// A list of available readers if the method is successful
        /// </param>
        /// <returns>The result of the process</returns>
        PIVAPIReturnCode GetLocallyAttachedReaders(bool sharedConnection, out System.Collections.Generic.List<string> outAvailableReaders);
    }
}

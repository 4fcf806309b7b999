using HSUtils;

namespace HSPIVCIVUtils
{
    /// <summary>
    /// Negative values mean no verdict could be reached. Only INVALID and VALID describe the card
    /// content itself.
    /// </summary>
    public enum PIVCardContentValidity
    {
        /// <summary>
        /// Content validity is unsupported i.e. Mismatch between content of Discovery Object 
        /// this card supports
        /// </summary>
        [StringValue("This feature is not supported by the Smart Card")]
        UNSUPPORTED = -2,

        /// <summary>
        /// An error occurred accessing the card 
        /// </summary>
        [StringValue("Error occurred attempting to obtain the validity of the Smart Card content")]
        ERROR = -1,    // An error occurred accessing the card

        /// <summary>
        /// The card content is invalid
        /// </summary>
        [StringValue("The content of the Smart Card is not valid")]
        INVALID = 0,

        /// <summary>
        /// The card content is valid
        /// </summary>
        [StringValue("The content of the Smart Card is valid")]
        VALID = 1
    }
}

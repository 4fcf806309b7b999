/*
 * Lists certificate encodings, with UNKNOWN as the zero default.
 */
namespace HSPIVCIVUtils
{
    public enum CertFormat
    {
        UNKNOWN = 0,
        ASN1 = 1,
        BASE64 = 2,
        P12_FORMAT = 3,
        /// <summary>
        /// MIN..MAX aliases span 1 to 3, excluding UNKNOWN.
        /// </summary>
        MIN = ASN1,
        MAX = P12_FORMAT
    }
}

/*
 * Pairs a signature with a status code saying whether it was added or why not, from 0 (added) to 6
 * (error).
 */
namespace LocalSignatures.Classes
{
    public enum LOCALSIGNATURE_STATUS
    {
        STATUS_SIGANTUREADDED = 0,
        STATUS_NOSIGANTURE = 1,
        STATUS_EMPTYTOKEN = 2,
        STATUS_NOTAUTHORISED = 3,
        STATUS_INVALIDTOKEN = 4,
        STATUS_UNKNOWN = 5,
        STATUS_ERROR = 6
    }

    public struct LocalSignatureResult
    {
        public string Signature;
        public LOCALSIGNATURE_STATUS Status;
    }

}

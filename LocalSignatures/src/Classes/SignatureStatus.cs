/*
 * Carries a signature result: success flag, signature text, status text and applied signature.
 */
namespace LocalSignatures.Classes
{
    public class SignatureStatus
    {
        public bool IsOK { get; set; }
        public string Signature { get; set; }
        public string Status { get; set; }
        public string SignatureApplied { get; set; }
    }
}

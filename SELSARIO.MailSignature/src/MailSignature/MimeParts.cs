namespace SELSARIO.MailSignature
{
    /// <summary>
    /// One node of MimeParser's flat part list: the boundary line written before the part, its
    /// header block and its body bytes, still transfer-encoded.
    /// </summary>
    public class MimeParts
    {
        /// <summary>The whole line written before the part ("--b", "--b--"), or "" for none.</summary>
        public string Boundary { get; set; } = "";

        /// <summary>The header lines joined by CRLF, "" for none.</summary>
        public string Header { get; set; } = "";

        /// <summary>The body bytes as found in the message; null when the part has no body.</summary>
        public byte[] RawData { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// What was sent: the message, the sender, the tenant, the merged bodies and the inline images
    /// the bodies refer to by cid. Queued as JSON by SentItemExporter.
    /// </summary>
    [Serializable()]
    public class SentItem
    {
        public string MessageID { get; set; }

        public string User { get; set; }

        public string TenantID { get; set; }

        public string FinalHTML { get; set; }

        public string FinalPlain { get; set; }

        /// <summary>The images added to the message, by Content-ID.</summary>
        public Dictionary<string, SignatureImage> Images { get; set; } = new Dictionary<string, SignatureImage>();

        public void AddImageToSentCache(SignatureImage objImage)
        {
            Images[objImage.ContentID ?? ""] = objImage;
        }
    }
}

/*
 * Event arguments that carry a MIME header list and an EmailHeaders collection to a handler.
 */
using Microsoft.Exchange.Data.Mime;
using System;
using SELSARIO.MailSignatureEmailHeaders;

namespace SELSARIO.MailSignature
{
    public class ProcessHeadersArgs : EventArgs
    {
        public HeaderList lstHeaders { get; set; }

        public EmailHeaders pEmailHeaders { get; set; }
    }
}

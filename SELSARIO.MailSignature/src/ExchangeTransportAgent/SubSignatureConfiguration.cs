/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
using SELSARIO.MailSignatureStringTools;
using SELSARIO.MailSignatureEnumerations;
using log4net;

namespace ExchangeTransportAgent
{
    class SubSignatureConfiguration
    {
        public SubSignatureConfiguration()
        {
        }
    }
}

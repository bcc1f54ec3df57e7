using System.DirectoryServices.AccountManagement;
using System.Net.Http;
using System.Net.Http.Headers;
using MailSignatureAzure;
using Microsoft.Exchange.Data.Common;

using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace SELSARIO.MailSignature
{
}

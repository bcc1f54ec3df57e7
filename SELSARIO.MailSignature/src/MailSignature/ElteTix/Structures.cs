using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq.Expressions;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Caching;
using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Diagnostics;
using Microsoft.Exchange.Data.Transport.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Web;
using System.Web.Security;
using System.Web.Routing;

using System.Security.Cryptography;
using StackExchange.Redis;

using Microsoft.WindowsAzure.ServiceRuntime;

namespace SELSARIO.MailSignature.ElteTix
{
}

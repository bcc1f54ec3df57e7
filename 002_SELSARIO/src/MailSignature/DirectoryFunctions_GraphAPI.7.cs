using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq.Expressions;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Serialization;
using System.Runtime.Caching;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using System.Collections.Concurrent;
using StackExchange.Redis;


using MailSignatureAzure;
using System.Dynamic;


#pragma warning disable 1591

namespace SELSARIO.MailSignature
{
    public partial class DirectoryFunctions_GraphAPI : DirectoryFunctions, ISerializable
    {
    }
}

// Stands in for the Microsoft Exchange SDK: namespaces the code names only in a using.
// A namespace exists in a referenced assembly only if a type lives in it, hence one internal marker each.
namespace Microsoft.Exchange.Data.Transport { internal static class NamespaceMarker { } }
namespace Microsoft.Exchange.Data.Transport.Routing { internal static class NamespaceMarker { } }
namespace Microsoft.Exchange.Data.Common { internal static class NamespaceMarker { } }
namespace Microsoft.Exchange.Diagnostics { internal static class NamespaceMarker { } }

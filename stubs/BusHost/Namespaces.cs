// Stand-in for namespaces of the message bus host that the add-ins import in their using lines
// but take no type from; each holds one empty placeholder so that the using lines resolve.
namespace Allabex.RemoteMessaging.JsonContracts { static class Namespace { } }
namespace Allabex.RemoteMessaging.Crypto { static class Namespace { } }
namespace Allabex.RemoteMessaging.Lib { static class Namespace { } }
namespace Allabex.RemoteMessaging.Lib.Reflection { static class Namespace { } }
namespace Allabex.RemoteMessaging.Services.Configuration { static class Namespace { } }
namespace Allabex.RemoteMessaging.Services.Web.DataTableFilter { static class Namespace { } }
namespace Allabex.RemoteMessaging.Technical { static class Namespace { } }
namespace Allabex.RemoteMessaging.Technical.Logging { static class Namespace { } }
namespace Allabex.RemoteMessaging.Technical.Addins { static class Namespace { } }
namespace Allabex.RemoteMessaging.Messages { static class Namespace { } }

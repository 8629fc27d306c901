// Namespaces that files import but that hold no type of the first commit. A namespace with no
// type does not reach another assembly, so those the higher parts import carry an empty
// internal anchor.

namespace WeltaVio.Core.Template { }
namespace WeltaVio.Core.Text { }
namespace WeltaVio.Core.Themes { }
namespace WeltaVio.Core.Json { }
namespace WeltaVio.Core.State { }
namespace WeltaVio.Core.ValueObjects { }
namespace WeltaVio.Core.Data.Entities { }
namespace WeltaVio.Core.Database { }
namespace WeltaVio.Core.Enrichment { }

namespace WeltaVio.Core.Data.Mapping { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Errors.Redaction { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Extensions { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.IPC.Messages.Responses { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.IPC.Messages.Updates { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Models.Emoji { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Models.Intelligence { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Models.Messages { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Models.Orchestration { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Models.TelegramData { internal static class NamespaceAnchor { } }
namespace WeltaVio.Core.Models.Transfers { internal static class NamespaceAnchor { } }

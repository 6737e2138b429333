// Part of the WolvenKit stand-in: namespaces that LANVORIO's files import without using a type from them.
namespace WolvenKit.Common { internal static class Namespace { } }
namespace WolvenKit.Common.Conversion { internal static class Namespace { } }
namespace WolvenKit.Common.Extensions { internal static class Namespace { } }
namespace WolvenKit.Common.RED4 { internal static class Namespace { } }
namespace WolvenKit.Core.Extensions { internal static class Namespace { } }
namespace WolvenKit.Modkit.Extensions { internal static class Namespace { } }
namespace WolvenKit.RED4.Archive.Blob { internal static class Namespace { } }
namespace WolvenKit.RED4.CR2W.Archive { internal static class Namespace { } }
namespace WolvenKit.RED4.CR2W.JSON { internal static class Namespace { } }
namespace WolvenKit.RED4.IO { internal static class Namespace { } }
namespace WolvenKit.RED4.Materials { internal static class Namespace { } }

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace LANVORIO.Studio;

public sealed partial class MainWindow
{
    /// <summary>The window's markup binds nothing with x:Bind, so no element has a binding connector.</summary>
    public IComponentConnector GetBindingConnector(int connectionId, object target) => null!;
}

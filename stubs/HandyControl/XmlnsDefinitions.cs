// Stand-in for the HandyControl package (not the real library): maps the hc XAML namespace,
// and declares the namespaces the program imports without using anything from them.
using System.Windows.Markup;

[assembly: XmlnsPrefix("https://handyorg.github.io/handycontrol", "hc")]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Interactivity")]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Data")]
[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Tools")]

namespace HandyControl.Themes
{
    internal static class NamespaceMarker { }
}

namespace HandyControl.Tools.Extension
{
    internal static class NamespaceMarker { }
}

// Stand-in for the VirtualizingWrapPanel package: a plain WrapPanel under the package's type name
// (the program only looks the panel up in the visual tree).
using System.Windows.Controls;

namespace WpfToolkit.Controls;

public class VirtualizingWrapPanel : WrapPanel
{
}

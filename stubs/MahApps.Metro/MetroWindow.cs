// Stand-in for the MahApps.Metro window library (not served by the package registry): only the
// window type and XAML namespace that the programs use.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A plain WPF window in place of the styled Metro window.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}

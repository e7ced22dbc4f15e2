using System.Windows;

namespace RENDANOR.CMMxCH
{
    /// <summary>
    /// Adds no members; all startup and shutdown behaviour comes from WPF Application.
    /// </summary>
    public partial class App : Application
    {
    }
}

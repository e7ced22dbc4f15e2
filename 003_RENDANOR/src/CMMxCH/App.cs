using System.Windows;

namespace RENDANOR.CMMxCH
{
    /// <summary>
    /// Adds no members; all startup and shutdown behaviour comes from WPF Application.
    /// </summary>
    public class App : Application
    {
    }
}

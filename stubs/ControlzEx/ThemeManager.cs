// Stand-in for the ControlzEx theming library (not served by the package registry): only the
// ThemeManager call that the programs make. It colours the window for the base theme of a
// "Theme.Accent" name; the accent is not drawn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        /// <summary>
        /// Applies a theme name of the form "Dark.Cobalt" or "Light.Red": the base theme sets the
        /// background and foreground.
        /// </summary>
        public void ChangeTheme(FrameworkElement frameworkElement, string themeName, bool highContrast = false)
        {
            var dark = (themeName ?? string.Empty).Split('.')[0] == "Dark";
            if (frameworkElement is Control control)
            {
                control.Background = dark ? Brushes.Black : Brushes.White;
                control.Foreground = dark ? Brushes.White : Brushes.Black;
            }
        }
    }
}

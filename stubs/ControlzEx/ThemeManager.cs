// Stand-in for the ControlzEx theming library (not served by the package registry): only the
// ThemeManager call that the programs make. It colours the window for a "Theme.Accent" name.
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
        /// background and foreground, the accent the border of the window.
        /// </summary>
        public void ChangeTheme(FrameworkElement frameworkElement, string themeName, bool highContrast = false)
        {
            var parts = (themeName ?? string.Empty).Split('.');
            var dark = parts[0] == "Dark";
            if (frameworkElement is Control control)
            {
                control.Background = dark ? Brushes.Black : Brushes.White;
                control.Foreground = dark ? Brushes.White : Brushes.Black;
                if (parts.Length > 1 && ColorConverter.ConvertFromString(parts[1]) is Color accent)
                    control.BorderBrush = new SolidColorBrush(accent);
            }
        }
    }
}

/*
 * Shows the given lump names in a list under the caller's theme, stores the double-clicked name in
 * SelectedLump, then closes.
 */
using ControlzEx.Theming;
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MileRa
{
    /// <summary>
    /// Interaction logic for SelectWindow.xaml
    /// </summary>
    public partial class SelectWindow : MetroWindow
    {
        /// <summary>
        /// Left null if the window closes without a double-click or Cancel.
        /// </summary>
        public string SelectedLump { get; set; }
        public SelectWindow(string themeName, List<string> lumpNames)
        {
            InitializeComponent();
            ThemeManager.Current.ChangeTheme(this, themeName);
            foreach(var lump in lumpNames)
            {
                ListBoxLump.Items.Add(lump);
            }
        }

        private void ListBoxLump_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no item selected does nothing and the window stays open.
            if(ListBoxLump.SelectedItem != null)
            {
                SelectedLump = (string)ListBoxLump.SelectedItem;
                Close();
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel sets an empty string instead of a lump name.
            SelectedLump = string.Empty;
            Close();
        }
    }
}

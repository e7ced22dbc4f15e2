/*
 * Edits one parameter object (a CAN configuration, a calibration grid or an ISO-TP configuration
 * grid) in a themed dialog whose data grid holds that object as its only row. Selecting a cell
 * starts editing at once and searches the cell's visual tree to focus and select its first text
 * box, open its first combo box, or toggle its first check box. OK reads the row back, stores it
 * in the property that matches its runtime type and sets Ok, while Cancel clears Ok. Callers read
 * Ok and the matching property after the window closes.
 */
using System.Collections.Generic;
using ControlzEx.Theming;
using RENDANOR.CMMxCH.Shared.Base;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENDANOR.CMMxCH
{
    public partial class ParametersWindow : MetroWindow
    {
        public bool Ok { get; set; }
        
        public CanConfigurationEnum CanConfiguration { get; set; }
        public CalibrationDataGrid Calibration { get; set; }
        public IsoTpConfigurationGrid IsoTpConfiguration { get; set; }

        /// <summary>
        /// Each constructor wraps its argument in a one-element array, so the grid shows a single
        /// row that ButtonOk_Click later reads back at index 0.
        /// </summary>
        public ParametersWindow(string themeName, CanConfigurationEnum canConfigurationEnum)
        {
            InitializeComponent();
            ThemeManager.Current.ChangeTheme(this, themeName, false);

            DataGridParameters.ItemsSource = new[] {canConfigurationEnum};
        }

        public ParametersWindow(string themeName, CalibrationDataGrid calibrationDataGrid)
        {
            InitializeComponent();
            ThemeManager.Current.ChangeTheme(this, themeName, false);

            DataGridParameters.ItemsSource = new[] { calibrationDataGrid };
        }
        
        public ParametersWindow(string themeName, IsoTpConfigurationGrid isoTpConfigurationGrid)
        {
            InitializeComponent();
            ThemeManager.Current.ChangeTheme(this, themeName, false);

            DataGridParameters.ItemsSource = new[] { isoTpConfigurationGrid };
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns every descendant of type T, each
        /// parent ahead of its own descendants. The root itself is never included, and a null root
        /// gives an empty list.
        /// </summary>
        private List<T> FindChildrenByType<T>(DependencyObject dependencyObject)
            where T : DependencyObject
        {
            var children = new List<T>();

            if (dependencyObject != null)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
                {
                    var child = VisualTreeHelper.GetChild(dependencyObject, i);

                    if (child != null)
                    {
                        if (child is T dpChild)
                        {
                            children.Add(dpChild);
                        }
                    }

                    children.AddRange(FindChildrenByType<T>(child));
                }
            }

            return children;
        }

        private void DataGridParameters_Selected(object sender, RoutedEventArgs e)
        {
            // Reacts only when the selected element's type is exactly DataGridCell, because this
            // exact type comparison rejects subclasses.
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                var dataGrid = (DataGrid)sender;
                dataGrid.BeginEdit(e);

                var dataCell = e.OriginalSource as DataGridCell;
                        
                var textBoxes = FindChildrenByType<TextBox>(dataCell);

                if (textBoxes.Count > 0)
                {
                    textBoxes[0].Focus();
                    textBoxes[0].SelectAll();
                }

                var comboBoxes = FindChildrenByType<ComboBox>(dataCell);

                if (comboBoxes.Count > 0)
                {
                    comboBoxes[0].IsDropDownOpen = true;
                }

                var checkBoxes = FindChildrenByType<CheckBox>(dataCell);

                if (checkBoxes.Count > 0)
                {
                    // A null (indeterminate) state counts as unchecked, so a null check box
                    // becomes checked.
                    checkBoxes[0].IsChecked = !checkBoxes[0].IsChecked.GetValueOrDefault();
                }

            }
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Ok = true;

            // The only row is the object passed to the constructor, and its runtime type decides
            // which result property is set. Any other type leaves Ok false.
            var item = DataGridParameters.Items[0];

            if (item is CanConfigurationEnum canConfigurationEnum)
            {
                CanConfiguration = canConfigurationEnum;
            }
            else if (item is CalibrationDataGrid calibrationDataGrid)
            {
                Calibration = calibrationDataGrid;
            }
            else if (item is IsoTpConfigurationGrid isoTpConfigurationGrid)
            {
                IsoTpConfiguration = isoTpConfigurationGrid;
            }
            else
            {
                Ok = false;
            }

            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Ok = false;

            Close();
        }
    }
}

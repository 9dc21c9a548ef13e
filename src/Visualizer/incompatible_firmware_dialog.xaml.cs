/*
 * Window whose button handler sets DialogResult to true, which closes it when opened with
 * ShowDialog.
 */
using System.Windows;

namespace Visualizer
{
    public partial class Incompatible_firmware_dialog : Window
    {
        public Incompatible_firmware_dialog()
        {
            InitializeComponent();
        }

        private void Close_dialog(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}

using System;
using System.Windows;
using System.Windows.Navigation;
using System.Diagnostics;
using System.IO;

namespace Visualizer
{
    public partial class Notch_filter_dialog : Window
    {
        /// <summary>
        /// Device index used when config.txt is missing, unreadable or has fewer than two fields.
        /// </summary>
        private int DEVICE_DEFAULT = 0;
        private int N_CH_DEFAULT = 8; //in the case config.txt file is empty/lost
        public Notch_filter_dialog()
        {
         InitializeComponent();   
        }

        private void Set_notch_filter(object sender, RoutedEventArgs e)
        {
            int N_CH = N_CH_DEFAULT;
            int DEVICE = DEVICE_DEFAULT;
            int MODE = 1;
            // Written as the fourth field of the config line.
            int chosen_HZ=0;//0 for none, 1 for 50 Hz, 2 for 60 Hz



            if (Fifty_Hz.IsChecked ==true) {chosen_HZ=1;}
            else if (Sixty_Hz.IsChecked==true){chosen_HZ=2; }
            else {chosen_HZ=0;   }

            int no_show_again = 0; //0 for showing, 1 for not
            if (Not_show_again_checkbox.IsChecked ==true) {no_show_again=1;} else{ no_show_again=0; }

            try
            {
                // Reads and writes lib/config.txt, where the main window keeps the settings.
                using (StreamReader sr = File.OpenText("lib/config.txt"))
                {
                // Only the first line is read; fields are space separated, e.g. "8 0 1 2 0" is
                // channels, device, mode, notch, hide flag.
                string[] values = sr.ReadLine().Split(' ');
                if (values.GetLength(0) >0)
                    {   
                        // A field that fails to parse goes back to its default.
                        if (!int.TryParse(values[0],out N_CH)) {N_CH = N_CH_DEFAULT;}
                        if (values.GetLength(0)>1) 
                        {
                            int.TryParse(values[1],out DEVICE);
                            if (values.GetLength(0)>2){if (!int.TryParse(values[2],out MODE)) {MODE = 1;}}
                            }
                    }
                }   
            }
            catch{N_CH = N_CH_DEFAULT; MODE = 1;}
            // Five fields in the same order the reader expects, e.g. 8 channels, device 0, mode 1,
            // 50 Hz, shown again gives "8 0 1 1 0".
            string str = N_CH.ToString() + " " + DEVICE.ToString() + " " + MODE.ToString() + " " + chosen_HZ.ToString() + " "+ no_show_again.ToString();
            File.WriteAllText("lib/config.txt",str);
            DialogResult = true; 
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
                 Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                 e.Handled = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {   
            // Closing without OK reports false; the close that follows OK keeps true.
            if (DialogResult != true) {DialogResult = false;}
        }


    }
}

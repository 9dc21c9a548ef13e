/*
 * Reads samples from a BrainFlow board on a 17 ms dispatcher timer, filters the signal rows, keeps
 * them in a ring buffer and a sweep buffer, and draws them with Emgu CV as time traces, IMU
 * traces, FFT band power or impedance bars. It can also write CSV files and push each sample to a
 * Lab Streaming Layer outlet. The constructor sets up every index, buffer and filter before it
 * releases a one-slot semaphore. The tick and every handler then take that slot, so their state
 * changes never interleave. Button captions double as view state, and a small space-separated file
 * keeps channel count, device and filter settings between runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using Emgu;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using System.Runtime.InteropServices;

using System.Windows.Media.Imaging;

using LSL;
using brainflow;
using System.ComponentModel;

namespace Visualizer
{
    /// <summary>
    /// The GUI's main class, displaying data from the biosignal board with defined graphical features.
    /// </summary>
    public partial class MainWindow : Window
    {

        //------------------------------------
        //Settings
        //------------------------------------

        //number of displayed data points

        private const int BUFFER_WINDOW = 20;
        private const int FFT_WINDOW = 2;
        /// <summary>
        /// Length of the band-power history. Each full-second read makes compute_fft shift each of
        /// the five rows of intensities left by one, so the history plot in drawfft spans 20 such
        /// reads.
        /// </summary>
        private const int INTENSITY_WINDOW = 20;
        /// <summary>
        /// Fallback channel count when the config file is missing or unreadable. load_config also
        /// forces any count other than 4, 6 or 8 back to 8.
        /// </summary>
        private const int N_ACTIVE_CHANNELS_DEFAULT = 8;
        //applied device to use for setting number of channels by default: 0-armband_legband_8ch, 
        //1-armband_legband_4ch, 2-arc, 3-strip
        private const int DEVICE_DEFAULT = 0;
        //DC filtering application by default: 0-OFF, 1-ON 
        private const int DC_FILTER_STATE_DEFAULT = 1;
        //notch filtering application by default: 0-OFF, 1-50 Hz, 2-60 Hz 
        private const int NOTCH_FILTER_STATE_DEFAULT = 0;
        //bandpass filtering application by default: 0-OFF, 1-band defined by cutoff frequencies selected in the app
        private const int BANDPASS_FILTER_STATE_DEFAULT = 0;
        //0 to open filter state dialog, 1 to go straight to raw view
        private const int FILTER_DIALOG_DISABLED_DEFAULT = 0;


        // display the measurement - no need for a hold button
        bool fill_screen = true;

        //attenuation on the data
        double zoom = 1.6 / 1000.0;
        /// <summary>
        /// Visible timespan in seconds, kept between 1 and BUFFER_WINDOW by the stretch callbacks.
        /// seconds * SAMPLING_RATE is both the number of plotted points and the wrap length of
        /// drawing_buffer_pointer.
        /// </summary>
        int seconds = 2;

        //column variability
        int colnum = 1;

        //whether the state has changed since the last update
        bool filter_init = true;
        /// <summary>
        /// Startup runs in two phases across ticks: first filter_init (optional filter dialog),
        /// then board_init (session and stream start). A tick reads data only after both are
        /// cleared. board_init stays true after a failed connect, so a restarted timer tries again.
        /// </summary>
        bool board_init = true;
        /// <summary>
        /// Set while a CSV recording is open. Each tick then queues its rows to filestream, and any
        /// code that closes the file waits on file_write first.
        /// </summary>
        bool writing_in_progress = false;
        /// <summary>
        /// While set, each newly stored sample is pushed to the outlet built in update_config_file,
        /// in visible_channels order.
        /// </summary>
        bool streaming_in_progress = false;

        //number of active channels
        int N_active_channels = N_ACTIVE_CHANNELS_DEFAULT;

        //devices for possible number of channels (can be indexed)
        private enum DEVICES
        {
            armband_legband_8ch, //device 0
            armband_legband_4ch, //device 1
            arc, //device 2
            strip //device 3
        }
        /// <summary>
        /// Index into DEVICES. load_config resets values outside the enum range to 0, and Config
        /// and update_config_file map it to combo box positions and a model name.
        /// </summary>
        int device = DEVICE_DEFAULT;

        //file rollover time in minutes, 0 for one file per recording
        int recording_duration = 0;

        //defining color scheme
        Brush red = (Brush)new BrushConverter().ConvertFrom("#ffdd4400");
        Brush yellow = (Brush)new BrushConverter().ConvertFrom("#ffffcc00");
        Brush green = (Brush)new BrushConverter().ConvertFrom("#ff44aa00");
        /// <summary>
        /// Five bar fills for the FFT chart, built in the constructor with a red component that
        /// rises from band to band.
        /// </summary>
        Brush[] violets = new Brush[5];

        //defining channel colours
        Emgu.CV.Structure.MCvScalar[] ch_colours = new Emgu.CV.Structure.MCvScalar[8];

        //filter states, where values can be:
        //DC filtering application by default: 0-OFF, 1-ON 
        int DC_filter_state = DC_FILTER_STATE_DEFAULT;
        //notch filtering application by default: 0-OFF, 1-50 Hz, 2-60 Hz
        int Notch_filter_state = NOTCH_FILTER_STATE_DEFAULT;
        //bandpass filtering application by default: 0-OFF, 1-band defined by cutoff frequencies selected in the app
        int Bandpass_filter_state = BANDPASS_FILTER_STATE_DEFAULT;
        //0 to open filter state dialog, 1 to go straight to raw view
        int Filter_dialog_disabled = FILTER_DIALOG_DISABLED_DEFAULT;

        //measurement labels (not all are always used)
        System.Windows.Controls.Label[] chlabels;
        /// <summary>
        /// Six labels created in the constructor and placed on IMU_View by drawimu, one per accel
        /// or gyro trace.
        /// </summary>
        System.Windows.Controls.Label[] imulabels;
        /// <summary>
        /// Ten labels from the window markup. drawimp indexes them by impedance slot j, not by bar
        /// position.
        /// </summary>
        System.Windows.Controls.Label[] implabels;
        System.Windows.Controls.Label[] fftlabels;

        //the portion of the image to update
        Emgu.CV.Mat canvas = new Emgu.CV.Mat(0, 0, Emgu.CV.CvEnum.DepthType.Cv8U, 3);

        //portion of the bottom panel
        Emgu.CV.Mat canvas2 = new Emgu.CV.Mat(0, 0, Emgu.CV.CvEnum.DepthType.Cv8U, 3);


        //------------------------------------
        // Derived static variables
        //------------------------------------

        static BoardShim board_shim = null;

        //Sampling Rate of the used device
        int SAMPLING_RATE;

        //Number of data rows
        int NUM_ROWS;

        //Data row indices
        int[] I_EEG_CHANNELS;
        /// <summary>
        /// Row indices inside each board data block, read from BoardShim in the constructor. The
        /// tick and the draw code also assume that the EEG rows start at row 0 and that the accel
        /// and gyro rows are contiguous.
        /// </summary>
        int[] I_RESISTANCE_CHANNELS;
        int[] I_ACCEL_CHANNELS;
        int[] I_GYRO_CHANNELS;
        int[] I_OTHER_CHANNELS;
        /// <summary>
        /// Row holding the per-sample package number. It is used to find where new samples begin in
        /// each read and is saved as the last CSV and stream column.
        /// </summary>
        int I_PACKAGE_NUM_CHANNEL;
        /// <summary>
        /// Row averaged each tick for the battery label. The tick divides it by 1000, treating it
        /// as millivolts, which matches the unit written to the stream description.
        /// </summary>
        int I_BATTERY_CHANNEL;

        /// <summary>
        /// Eighteen labels: CH1 to CH8 at 0 to 7, then Vbat, Trigger, three accel, three gyro, N
        /// and fs at 8 to 17. CSV headers take the first N_active_channels labels and then every
        /// label from 8 onwards, and the stream description picks entries by fixed index.
        /// </summary>
        string[] CH_LABELS;


        //------------------------------------
        // Derived dynamic variables
        //------------------------------------

        //name of configuration file
        string cfn = "lib/config.txt";

        //if the state has changed: update config file
        bool config_state_changed = false;

        //number of data points to store per graph
        int N_DATA = BUFFER_WINDOW * 250;

        //stores all the recorded data - as a ringbuffer
        double[,] buffered_data;

        //the current head of the buffer - index for next data point to insert
        int buffer_pointer = 0;

        //store buffer index for graph after packet loss
        ulong pointer_copy = 0;

        //stored last received sample
        int last_sample = 0;

        //list of visible channels
        int[] visible_channels;

        //bufffer containing data to be printed
        double[,] drawing_buffer;
        /// <summary>
        /// Write position in drawing_buffer. It wraps at seconds * SAMPLING_RATE, so the
        /// fill-screen view is a sweep: new samples overwrite the oldest at a moving point instead
        /// of scrolling.
        /// </summary>
        int drawing_buffer_pointer = 0;

        //filters for live filtering
        Biquad_multiChan[] filters; 
        /// <summary>
        /// Bandpass cutoffs in Hz, parsed from the config text boxes by Update. fL is raised to 0
        /// if negative, and fU is lowered to half the sampling rate if above it.
        /// </summary>
        int fL;
        int fU;

        //variables for FFT barchart
        int fft_barchart_counter = 0;
        /// <summary>
        /// Five normalised bar heights, delta to gamma. compute_fft refreshes them every tenth full
        /// read and scales them so the largest is 1.
        /// </summary>
        double[] fft_bar;
        /// <summary>
        /// Band power history of five rows by INTENSITY_WINDOW columns, with the newest value in
        /// the last column.
        /// </summary>
        double[,] intensities;

        //file name for online file stream
        string ofn = "proba.csv";
        /// <summary>
        /// Current CSV output. It is replaced on each rollover and closed on Save or window close,
        /// each time after the last queued write finishes.
        /// </summary>
        FileStream filestream;
        // Writes are queued without waiting; the last one is waited on before the file is closed.
        System.Threading.Tasks.Task file_write;

        //lab streaming layer objects
        StreamInfo info;
        /// <summary>
        /// Outlet rebuilt from info on every update_config_file call, so its channel count and
        /// metadata follow the current configuration.
        /// </summary>
        StreamOutlet outlet;

        //for updating rendering
        DispatcherTimer timer;
        /// <summary>
        /// One-slot semaphore that serialises the timer tick and all handlers. It starts at zero,
        /// so nothing proceeds until the constructor releases it. Its maximum is 1, so each WaitOne
        /// must be matched by exactly one Release; a second release throws.
        /// </summary>
        static System.Threading.Semaphore sem;

        //using windows PC time for lab-streaming layer timing
        System.DateTime start;
        /// <summary>
        /// Timestamps are start plus sw.Elapsed, so each row's clock time follows the stopwatch
        /// from the moment the window was built rather than rereading the system clock.
        /// </summary>
        Stopwatch sw;
        /// <summary>
        /// Measures time since the current CSV file was opened, for rollover. It is reset on
        /// rollover and when a recording stops.
        /// </summary>
        Stopwatch sw_fw;
        
        //error dialogs
        private static bool new_log = false; //new log generated after crash
        private static string log_string = ""; //new log string extracted from event log
        private static readonly object log_lock = new object(); //guards the two fields above, set on a pool thread
        EventLog myLog;  //application event log watched for crash reports
        //------------------------------------
        // Functions
        //------------------------------------

        //killing windows objects

        [DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr o);

        //initialize app state
        public MainWindow()
        {

            // The window is shown before the board is set up, so it is on screen while the rest of
            // the setup runs.
            InitializeComponent();
            Show();

            //set values by system

            BoardShim.enable_dev_board_logger();

            BrainFlowInputParams input_params = new BrainFlowInputParams();
            
            // Fixed board id. The sampling rate, row count and every channel index array below are
            // looked up for this id, so all buffer sizes follow from it.
            int board_id = 38;
            board_shim = new BoardShim(board_id, input_params);
            SAMPLING_RATE = BoardShim.get_sampling_rate(board_id);

            //set data indices according to board id
            NUM_ROWS = BoardShim.get_num_rows(board_id);
            I_EEG_CHANNELS = BoardShim.get_eeg_channels(board_id);
            I_RESISTANCE_CHANNELS = BoardShim.get_resistance_channels(board_id);
            I_ACCEL_CHANNELS = BoardShim.get_accel_channels(board_id);
            I_GYRO_CHANNELS = BoardShim.get_gyro_channels(board_id);
            I_OTHER_CHANNELS = BoardShim.get_other_channels(board_id);
            I_PACKAGE_NUM_CHANNEL = BoardShim.get_package_num_channel(board_id);
            I_BATTERY_CHANNEL = BoardShim.get_battery_channel(board_id);

            //labels
            CH_LABELS = new string[8 + 10];
            
            // Labels are filled at fixed positions. The trailing ones match the CSV row layout
            // built in the tick: battery, trigger, accel, gyro, package number and sampling rate.
            for (int i = 0; i < 8; i++)
            {
                CH_LABELS[i] = "CH" + (i + 1).ToString();
            }
            CH_LABELS[8] = "Vbat";
            CH_LABELS[9] = "Trigger";
            CH_LABELS[10] = "AccX";
            CH_LABELS[11] = "AccY";
            CH_LABELS[12] = "AccZ";
            CH_LABELS[13] = "GyX";
            CH_LABELS[14] = "GyY";
            CH_LABELS[15] = "GyZ";
            CH_LABELS[16] = "N";
            CH_LABELS[17] = "fs";

            //state changes might occur - update filter in any case
            filters = new Biquad_multiChan[13];
            // Filter bank by slot: 0 is the DC stage, 1 to 5 sit at 50 Hz and its multiples up to
            // 250, 6 to 9 sit at 60 Hz multiples up to 240, and 10 to 12 form a band run in
            // series. Frequencies are passed divided by SAMPLING_RATE, and update_config_file
            // multiplies getFc() by SAMPLING_RATE to report them in Hz again. filter() picks slots
            // by these positions, so the order must not change.
            filters[0] = new Biquad_multiChan(8, 1, (0.5 / SAMPLING_RATE), 0.5, 0); //DC filter: FcL set to 0.5 to make sure the band filter is centered at Fc
            filters[1] = new Biquad_multiChan(8, 3, (50.0 / SAMPLING_RATE), 4, 0);
            filters[2] = new Biquad_multiChan(8, 3, (100.0 / SAMPLING_RATE), 4, 0);
            filters[3] = new Biquad_multiChan(8, 3, (150.0 / SAMPLING_RATE), 4, 0);
            filters[4] = new Biquad_multiChan(8, 3, (200.0 / SAMPLING_RATE), 4, 0);
            filters[5] = new Biquad_multiChan(8, 3, (250.0 / SAMPLING_RATE), 4, 0);
            filters[6] = new Biquad_multiChan(8, 3, (60.0 / SAMPLING_RATE), 4, 0);
            filters[7] = new Biquad_multiChan(8, 3, (120.0 / SAMPLING_RATE), 4, 0);
            filters[8] = new Biquad_multiChan(8, 3, (180.0 / SAMPLING_RATE), 4, 0);
            filters[9] = new Biquad_multiChan(8, 3, (240.0 / SAMPLING_RATE), 4, 0);
            // Default band slots. Update replaces them with the user's cutoffs, and they act only
            // when Bandpass_filter_state is 1.
            filters[10] = new Biquad_multiChan(8, 2, (50.0 / SAMPLING_RATE), 4, 0);
            filters[11] = new Biquad_multiChan(8, 2, (50.0 / SAMPLING_RATE), 4, 0);
            filters[12] = new Biquad_multiChan(8, 2, (50.0 / SAMPLING_RATE), 4, 0);

            //load config file or, if it does not exist, back to default, then propagate to config dialog and LSL stream info
            load_config();

            //additional colour variation
            for (int i = 0; i < 5; ++i) {
                // Red component for violets: 0, 64, 128 and 192, then 256 clamped to 255 so it
                // fits a byte. It becomes two hex digits in an ARGB string with full alpha, zero
                // green and full blue.
                int c1 = i * 64;
                c1 = c1 == 256 ? 255 : c1;
                string hex = System.Convert.ToByte(c1).ToString("x2");
                string code = "#ff" + hex + "00ff";
                violets[i] = (Brush)new BrushConverter().ConvertFrom(code);
            }

            // One colour per EEG channel, in Emgu's blue-green-red order. drawimu also uses the
            // first entries for its traces.
            ch_colours[0] = new Emgu.CV.Structure.Bgr(0.0, 115.0, 230.0).MCvScalar;
            ch_colours[1] = new Emgu.CV.Structure.Bgr(0.0, 204.0, 170).MCvScalar;
            ch_colours[2] = new Emgu.CV.Structure.Bgr(102.0, 204.0, 0.0).MCvScalar;
            ch_colours[3] = new Emgu.CV.Structure.Bgr(230.0, 153.0, 0.0).MCvScalar;
            ch_colours[4] = new Emgu.CV.Structure.Bgr(230.0, 0.0, 38.0).MCvScalar;
            ch_colours[5] = new Emgu.CV.Structure.Bgr(204.0, 20.0, 204.0).MCvScalar;
            ch_colours[6] = new Emgu.CV.Structure.Bgr(0.0, 0.0, 204.0).MCvScalar;
            ch_colours[7] = new Emgu.CV.Structure.Bgr(0.0, 0.0, 0.0).MCvScalar;

            //collect labels to draw after render pass, to properly center them - side-effect: they always visibly trail a little bit behind
            //this is due to the render-and-finally-display pass: the label first needs the measurement view to be rendered to know
            //where it should be displayed
            implabels = new System.Windows.Controls.Label[10];
            // Impedance labels are taken from the markup in slot order, so drawimp can address
            // them by slot j.
            implabels[0] = implabel1;
            implabels[1] = implabel2;
            implabels[2] = implabel3;
            implabels[3] = implabel4;
            implabels[4] = implabel5;
            implabels[5] = implabel6;
            implabels[6] = implabel7;
            implabels[7] = implabel8;
            implabels[8] = implabel9;
            implabels[9] = implabel10;

            
            //programatically adding labels to achieve variable label count
            chlabels = new System.Windows.Controls.Label[8];
            // Labels are created for all eight channels and left hidden. drawimg shows and
            // positions only the first N_active_channels, and Update hides them before the count
            // changes.
            for (int i = 0; i < 8; i++)
            {
                chlabels[i] = new System.Windows.Controls.Label();
                chlabels[i].Content = "CH" + (i + 1).ToString();
                chlabels[i].Height = 30;
                chlabels[i].VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                chlabels[i].Visibility = Visibility.Hidden;
                Measurement_View.Children.Add(chlabels[i]);
            }

            // Six IMU labels, named below in accel-then-gyro order to match the rows drawimu
            // plots.
            imulabels = new System.Windows.Controls.Label[6];
            for (int i = 0; i < 6; i++)
            {
                imulabels[i] = new System.Windows.Controls.Label();
                imulabels[i].Height = 30;
                imulabels[i].VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                imulabels[i].Visibility = Visibility.Hidden;
                IMU_View.Children.Add(imulabels[i]);
            }
            imulabels[0].Content = "AccX";
            imulabels[1].Content = "AccY";
            imulabels[2].Content = "AccZ";
            imulabels[3].Content = "GyroX";
            imulabels[4].Content = "GyroY";
            imulabels[5].Content = "GyroZ";


            //collect these too
            fftlabels = new System.Windows.Controls.Label[10];
            fftlabels[0] = deltalabel1;
            fftlabels[1] = thetalabel1;
            fftlabels[2] = alphalabel1;
            fftlabels[3] = betalabel1;
            fftlabels[4] = gammalabel1;
            fftlabels[5] = deltalabel2;
            fftlabels[6] = thetalabel2;
            fftlabels[7] = alphalabel2;
            fftlabels[8] = betalabel2;
            fftlabels[9] = gammalabel2;
            
            Update_Button.Background = new SolidColorBrush(Color.FromArgb(255, 64, 0, 255));
            Update_Button.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

            //init data buffers
            N_DATA = BUFFER_WINDOW * SAMPLING_RATE;
            // Ring buffer covering BUFFER_WINDOW seconds of every row. N_DATA is recomputed from
            // SAMPLING_RATE here, so at 250 samples per second it is 5000 columns.
            buffered_data = new double[NUM_ROWS, N_DATA];

            // Display rows: EEG rows first, then accel and gyro at offsets after the EEG count. It
            // keeps N_DATA columns, so widening the timespan never needs a new array.
            drawing_buffer = new double[I_EEG_CHANNELS.GetLength(0) + I_ACCEL_CHANNELS.GetLength(0) + I_GYRO_CHANNELS.GetLength(0), N_DATA];
            drawing_buffer_pointer = 0;

            //fft
            intensities = new double[5, INTENSITY_WINDOW];
            fft_bar = new double[5];

            // watching the application event log to collect crash reports of this app
            myLog = new System.Diagnostics.EventLog("Application");
            // Crash reports are collected from the system Application log. The handler runs off
            // the UI thread and only stores text; the tick writes the file.
            myLog.EntryWritten += new EntryWrittenEventHandler(OnEntryWritten);
            myLog.EnableRaisingEvents = true;

            //init update threads
            sem = new System.Threading.Semaphore(0, 1);

            timer = new DispatcherTimer();
            // About 60 updates per second. Each tick stops the timer while it works and restarts
            // it only on success, so ticks never overlap, and a failure leaves updates stopped
            // until a handler restarts them.
            timer.Interval = TimeSpan.FromMilliseconds(17);
            timer.Tick += timer_Tick;
            timer.Start();

            //init compute timing
            start = System.DateTime.Now;
            sw = new Stopwatch();
            sw.Start();
            sw_fw = new Stopwatch();

            // Opens the semaphore once every field used by the tick and the handlers exists. The
            // first tick then runs the filter-init phase.
            sem.Release(1);

        }

        //this callback is called periodically to update the GUI contents
        void timer_Tick(object sender, EventArgs e)
        {

            // Stopping first keeps a long tick, such as one showing a modal dialog or a slow draw,
            // from queuing more ticks. Every path below releases the semaphore once, but only some
            // restart the timer.
            timer.Stop();
            sem.WaitOne();

            //write crash reports of this app found in the event log to file
            lock (log_lock)
            {
                // Reports gathered by OnEntryWritten are appended here on the UI thread. The
                // shared text is cleared under the same lock that guards its writer.
                if (new_log) {
                    File.AppendAllText("crash_report.txt", log_string);
                    Console.WriteLine(log_string);
                    new_log = false;
                    log_string = "";
                }
            }

            // First phase: optionally show the filter dialog, then re-read the config file so its
            // current contents apply before the board starts.
            if (filter_init)
            {
                if (Filter_dialog_disabled == 0)
                {
                    Notch_filter_dialog dialog = new Notch_filter_dialog();
                    dialog.ShowDialog();
                    //after closing the dialog, re-load config
                    load_config();
                }

                Console.WriteLine("Filter init OK");
                filter_init = false;
                timer.Start();
                sem.Release();
            }
            else if (board_init)
            {
                // Second phase: open the session, start streaming into a BrainFlow buffer of
                // 900000 samples and set EEG mode. On a BrainFlow error the Connect button is
                // enabled and the timer stays stopped. Connect restarts the timer, and because
                // board_init remains true, the next tick tries this phase again.
                try
                {
                    board_shim.prepare_session();
                    board_shim.start_stream(900000, "");
                    board_shim.config_board(BoardShim.MindroveWifiConfigMode.EEG_MODE);

                    switch_to_graph();

                    Console.WriteLine("Board init OK");
                    board_init = false;
                    sem.Release();
                    timer.Start();

                }
                catch (BrainFlowException ex)
                {
                    Connect_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));
                    Connect_Button.IsEnabled = true;
                    Console.WriteLine(ex);
                    MessageBox.Show("No Neurovo device connected!" + '\n' + "Check WiFi connections!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    sem.Release();
                }
            }
            else
            { //board init OK

                //get data since the last call (usually 15ms)
                try
                {
                    // Reads up to one second of the newest samples. BrainFlow leaves them in its
                    // buffer, so successive reads overlap, and the offset search below keeps only
                    // samples not stored yet. An empty read stops updates until Connect is used.
                    double[,] data = board_shim.get_current_board_data(SAMPLING_RATE);
                    if (data.GetLength(1) == 0)
                    {
                        Connect_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));
                        Connect_Button.IsEnabled = true;
                        MessageBox.Show("No data available!" + '\n' + "Please, revise network permissions and/or check device battery status!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        sem.Release();
                        return;
                    }

                    // A zero in the second "other" row of the newest sample is treated as
                    // incompatible firmware; the dialog is modal and the app shuts down after
                    // releasing the session. The tick ends there, without restarting the timer.
                    if (data[I_OTHER_CHANNELS[1], data.GetLength(1) - 1] == 0)
                    {
                        Incompatible_firmware_dialog dialog = new Incompatible_firmware_dialog();
                        dialog.ShowDialog();
                        board_shim.release_session();
                        Application.Current.Shutdown();
                        sem.Release();
                        return;
                    }

                    // Scans backwards for the last stored package number and starts just after it.
                    // Example: if last_sample was 1200 and sits in column 240 of 250, offset is
                    // 241 and 9 new columns are taken. If it is not found, as on the first read or
                    // after a gap longer than the read, every column is taken.
                    int offset = 0;
                    for (int j = data.GetLength(1) - 1; j >= 0; j--)
                    {
                        if ((int)data[I_PACKAGE_NUM_CHANNEL, j] == last_sample)
                        {
                            offset = j + 1;
                            break;
                        }
                    }
                    //write data into the file, piped or written to file online
                    
                    string filestring = "";
                    // One stream sample and one CSV line per new column, both in visible_channels
                    // order.
                    float[] to_send = new float[visible_channels.GetLength(0)];
                    for (int j = offset; j < data.GetLength(1); j++)
                    {
                        //store data in the buffer
                        for (int i = 0; i < NUM_ROWS; i++)
                        {
                            // Every row is copied raw first, then active channel rows are
                            // overwritten with filtered values. buffered_data, the CSV and the
                            // stream therefore all carry the filtered signal for those rows.
                            buffered_data[i, buffer_pointer] = data[i, j];

                            // Filtering uses row i as the channel index, which assumes the EEG
                            // rows are rows 0 to N_active_channels - 1. The filters see each
                            // channel's samples once each, in time order.
                            if (i < N_active_channels) //none of these, when recording, are disturbed by filtering
                            {
                                buffered_data[i, buffer_pointer] = filter(buffered_data[i, buffer_pointer], i);
                                drawing_buffer[i, drawing_buffer_pointer] = buffered_data[i, buffer_pointer];
                            }
                            // Accel rows go to drawing_buffer right after the EEG rows. Example:
                            // with 8 EEG rows, if accel were rows 10 to 12, row 10 would land in
                            // drawing row 8.
                            if (i >= I_ACCEL_CHANNELS[0] && i < I_ACCEL_CHANNELS[0] + I_ACCEL_CHANNELS.GetLength(0))
                            {
                                drawing_buffer[i - I_ACCEL_CHANNELS[0] + I_EEG_CHANNELS.GetLength(0), drawing_buffer_pointer] = buffered_data[i, buffer_pointer];
                            }
                            if (i >= I_GYRO_CHANNELS[0] && i < I_GYRO_CHANNELS[0] + I_GYRO_CHANNELS.GetLength(0))
                            {
                                drawing_buffer[i - I_ACCEL_CHANNELS[0] + I_EEG_CHANNELS.GetLength(0), drawing_buffer_pointer] = buffered_data[i, buffer_pointer];
                            }
                        }

                        for (int i = 0; i < visible_channels.GetLength(0); i++)
                        {
                            // Values are joined with semicolons to match the "sep=;" line at the
                            // top of the file.
                            filestring += buffered_data[visible_channels[i], buffer_pointer] + ";";
                            to_send[i] = (float)buffered_data[visible_channels[i], buffer_pointer];

                        }
                        // The sampling rate and a clock time with microsecond digits close the
                        // row, matching the fs and Timestamp header columns.
                        string timestring = start.Add(sw.Elapsed).ToString("HH:mm:ss.ffffff");
                        filestring += SAMPLING_RATE + ";" + timestring + "\n";


                        last_sample = (int)data[I_PACKAGE_NUM_CHANNEL, j];
                        // Example: with N_DATA at 5000, the ring pointer goes from 4999 to 0, so
                        // after 20 seconds the oldest samples are overwritten.
                        buffer_pointer = buffer_pointer == (N_DATA - 1) ? 0 : buffer_pointer + 1;
                        pointer_copy++;
                        // The sweep pointer wraps at the current timespan, for example running 0
                        // to 499 at 2 s and 250 samples per second. The >= test lets a pointer
                        // left beyond a window that was just shortened wrap on the next sample.
                        drawing_buffer_pointer = drawing_buffer_pointer >= (seconds * SAMPLING_RATE - 1) ? 0 : drawing_buffer_pointer + 1;

                        //LSL output
                        if (streaming_in_progress)
                        {
                            // Each sample is pushed as soon as it is stored, so the stream carries
                            // the same filtered values as the CSV.
                            outlet.push_sample(to_send);
                        }
                    }

                    //write to file
                    if (writing_in_progress)
                    {
                        // recording_duration is the rollover length in minutes, and 0 means one
                        // file per recording. Example: 5 closes the file once 300000 ms have
                        // passed since the last file was opened.
                        if (recording_duration != 0 && sw_fw.ElapsedMilliseconds >= 1000 * 60 * recording_duration)
                        {
                            
                            // The stopwatch is reset before the old file closes and restarted
                            // after the new header is queued, so the next interval counts from the
                            // new file.
                            sw_fw.Reset();

                            //close current parsel and file, open next one based on new statrt time
                            file_write.Wait();
                            // Waiting on the last queued write before Close keeps pending bytes
                            // from going to a closed stream. The new file reuses the base name
                            // with the current clock time.
                            filestream.Close();
                            string time = start.Add(sw.Elapsed).ToString("HH_mm_ss");
                            filestream = File.Create(ofn + "_" + time + ".csv");

                            //write header
                            string header = "sep=;\n";

                            // Same header as Record_Save builds: active channel labels, then every
                            // label from index 8, then Timestamp. Each part file can therefore be
                            // read on its own.
                            for (int i = 0; i < N_active_channels; i++)
                            {
                                header += CH_LABELS[i] + ";";
                            }

                            for (int i = 8; i < CH_LABELS.GetLength(0); i++)
                            {
                                header += CH_LABELS[i] + ";";
                            }
                            header += "Timestamp\n";

                            byte[] info1 = System.Text.Encoding.ASCII.GetBytes(header);
                            file_write = filestream.WriteAsync(info1, 0, info1.Length);

                            sw_fw.Start();
                        }

                        // All rows from this tick go out in one asynchronous write. Only the
                        // latest task is kept in file_write, for closing code to wait on.
                        byte[] info = System.Text.Encoding.ASCII.GetBytes(filestring);
                        file_write = filestream.WriteAsync(info, 0, info.Length);
                    }
                    

                    //display battery voltage value/state
                    double Vbat = 0.0;
                    // Mean battery reading over the read, divided by 1000. Example: a mean of 3900
                    // gives 3.9 V, which is below 4.25 and picks the battery_1 image. The read has
                    // at least one column here, because empty reads returned earlier.
                    int l = data.GetLength(1);
                    for (int i = 0; i < l; i++)
                    {
                        Vbat += data[I_BATTERY_CHANNEL, i];
                    }
                    float V = (float)Vbat / (1000 * l);


                    BatteryLabel.Content = $"{V:0.0}" + " V";
                    // Thresholds in volts choose among four images: below 3.3, below 3.7, below
                    // 4.25, and everything above.
                    if (V < 3.3) {
                        BatteryState.Source = new BitmapImage(new Uri("pack://application:,,,/Visualizer;component/Resources/GUI_battery_3.png", UriKind.Absolute));
                    }
                    else if (V < 3.7)
                    {
                        BatteryState.Source = new BitmapImage(new Uri("pack://application:,,,/Visualizer;component/Resources/GUI_battery_2.png", UriKind.Absolute));
                    }
                    else if (V < 4.25)
                    {
                        BatteryState.Source = new BitmapImage(new Uri("pack://application:,,,/Visualizer;component/Resources/GUI_battery_1.png", UriKind.Absolute));
                    }
                    else
                    {
                        BatteryState.Source = new BitmapImage(new Uri("pack://application:,,,/Visualizer;component/Resources/GUI_battery_0.png", UriKind.Absolute));
                    }

                    //draw
                    if ((string)Impedance_EEG_Button.Content == "Impedance")
                    {
                        // Button captions carry the view. "Impedance" on that button means the
                        // signal side is shown, and "Graph" on the FFT button means the FFT view
                        // is open. The IMU view is checked next, and EEG traces are the fallback.
                        if ((string)FFT_Graph_Button.Content == "Graph")
                        { //FFT visible
                            
                            // The FFT is computed and its history advanced only on full one-second
                            // reads, since shorter reads give bands of zero width.
                            if (data.GetLength(1) == SAMPLING_RATE) //based on the current app configuration, on average, this should be the same as running averages in window length
                            {
                                // compute_fft must run before drawfft, since it updates
                                // intensities and fft_bar, which drawfft only reads.
                                compute_fft(data);
                                drawfft(intensities);
                            }

                        }
                        else if ((string)IMU_Signal_Button.Content == "EEG")
                        {
                            drawimu(buffered_data, drawing_buffer); //IMU visible

                            
                        }
                        else
                        {
                            drawimg(buffered_data, drawing_buffer); //EEG visible
                        }
                    }
                    else
                    {
                        // Impedance bars also wait for a full one-second read, so each bar
                        // averages exactly SAMPLING_RATE samples.
                        if (data.GetLength(1) == SAMPLING_RATE)
                        {
                            drawimp(data);
                        }
                    }
                    
                    //checkbox config
                    if (Config_View.Visibility == Visibility.Visible)
                    {
                        // While config is open, the cutoff boxes follow the checkbox. Unchecking
                        // also clears Bandpass_filter_state at once, because Update only ever sets
                        // it to 1.
                        if ((bool)BP_Checkbox.IsChecked == true)
                        {
                            Lower_Cutoff_Frequency_TextBox.IsEnabled = true;
                            Upper_Cutoff_Frequency_TextBox.IsEnabled = true;
                        }
                        else
                        {
                            Lower_Cutoff_Frequency_TextBox.IsEnabled = false;
                            Upper_Cutoff_Frequency_TextBox.IsEnabled = false;
                            Bandpass_filter_state = 0;
                            //for consistency in the config dialog when BP turned off
                        }
                    }
                    // Column layout is read on every tick, so the radio button takes effect on the
                    // next draw without Update.
                    if ((bool)Two_Col_Radio.IsChecked == true)
                    {
                        colnum = 2;
                    }
                    else
                    {
                        colnum = 1;
                    }                    

                    sem.Release();
                    timer.Start();
                }
                catch (Exception ex)
                {
                    // Any other error shows the message and, like the empty-read case, leaves the
                    // timer stopped until Connect restarts it.
                    Connect_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));
                    Connect_Button.IsEnabled = true;
                    MessageBox.Show((ex.ToString()), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Console.WriteLine(ex);
                    sem.Release();
                }

            }
        }


        //Button callbacks
        void Connect(object sender, RoutedEventArgs e)
        {
            // Only a prepared session is restarted: it is released, prepared and streamed again
            // with the same buffer size. Success or not, the timer is restarted afterwards; if
            // board_init is still true, the next tick runs the init phase again.
            sem.WaitOne();

            try
            {
                if (board_shim.is_prepared())
                {
                    board_shim.release_session();
                    Connect_Button.Background = new SolidColorBrush(Color.FromArgb(255, 224, 224, 224));
                    Connect_Button.IsEnabled = false;
                    board_shim.prepare_session();
                    board_shim.start_stream(900000, "");
                }

            }
            catch (BrainFlowException ex)
            {
                Connect_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));
                Connect_Button.IsEnabled = true;
                MessageBox.Show((ex.ToString()), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Console.WriteLine(ex);
            }
            sem.Release();
            timer.Start();
        }

        void Config(object sender, RoutedEventArgs e)
        {
            // Switches to the config panel: the IMU view is closed, measurement controls are
            // disabled and the panel is filled from the current fields. The impedance button,
            // captioned "EEG", leads back to the graph without saving.
            sem.WaitOne();

            if ((string)IMU_Signal_Button.Content == "EEG")
            {
                IMU_Signal_Button.Content = "IMU signal";
                IMU_View.Visibility = Visibility.Hidden;
            }

            // Leaving the impedance view for config switches the board back to EEG mode, as
            // Impedance_EEG does, since Update then returns to the graph.
            if (Impedance_View.IsVisible)
            {
                Test_External_Button.Content = "Generate test signal";
                board_shim.config_board(BoardShim.MindroveWifiConfigMode.EEG_MODE);
            }

            Impedance_EEG_Button.Content = "EEG";
            Impedance_EEG_Button.IsEnabled = true;

            FFT_Graph_Button.IsEnabled = false;
            Test_External_Button.IsEnabled = false;
            IMU_Signal_Button.IsEnabled = false;
            Record_Save_Button.IsEnabled = false;
            Stream_Button.IsEnabled = false;
            Fill_Screen_Button.IsEnabled = false;
            Zoom_In_Button.IsEnabled = false;
            Zoom_Default_Button.IsEnabled = false;
            Zoom_Out_Button.IsEnabled = false;
            ZoomLabel.Visibility = Visibility.Hidden;
            Stretch_In_Button.IsEnabled = false;
            Stretch_Out_Button.IsEnabled = false;
            StretchLabel.Visibility = Visibility.Hidden;
            Trigger_Label.Visibility = Visibility.Hidden;
            Beep_Button.IsEnabled = false;
            Boop_Button.IsEnabled = false;

            Measurement_View.Visibility = Visibility.Hidden;
            Impedance_View.Visibility = Visibility.Hidden;
            FFT_View.Visibility = Visibility.Hidden;

            Config_View.Visibility = Visibility.Visible;

            //set dialog based on set variable values

            //number of channels/electrodes
            if (device == (int)DEVICES.armband_legband_8ch)
            {
                // Combo positions are 0 for the 8-channel band, 1 for the 4-channel band, 2 for
                // arc and 3 for strip. Update reads the selected text rather than the position, so
                // item order and text must both match.
                N_CH_ComboBox.SelectedIndex = 0;
            }
            else if (device == (int)DEVICES.arc)
            {
                N_CH_ComboBox.SelectedIndex = 2;
            }
            else if (device == (int)DEVICES.strip)
            {
                N_CH_ComboBox.SelectedIndex = 3;
            }
            else
            {
                N_CH_ComboBox.SelectedIndex = 1;
            }

            //notch filter state
            if (Notch_filter_state == 1)
            {
                Fifty_Hz.IsChecked = true;
            }
            else if (Notch_filter_state == 2)
            {
                Sixty_Hz.IsChecked = true;
            }
            else
            {
                None.IsChecked = true;
            }

            //DC filter state
            if (DC_filter_state == 1)
            {
                DC_Checkbox.IsChecked = true;
            }
            else
            {
                DC_Checkbox.IsChecked = false;
            }

            //File writing rollover time
            if (recording_duration == 1)
            {
                // Rollover minutes of 1, 5, 10, 15, 30, 45 and 60 map to combo positions 1 to 7.
                // Any other value, 0 included, selects position 0.
                Recording_Duration_ComboBox.SelectedIndex = 1;
            }
            else if (recording_duration == 5)
            {
                Recording_Duration_ComboBox.SelectedIndex = 2;
            }
            else if (recording_duration == 10)
            {
                Recording_Duration_ComboBox.SelectedIndex = 3;
            }
            else if (recording_duration == 15)
            {
                Recording_Duration_ComboBox.SelectedIndex = 4;
            }
            else if (recording_duration == 30)
            {
                Recording_Duration_ComboBox.SelectedIndex = 5;
            }
            else if (recording_duration == 45)
            {
                Recording_Duration_ComboBox.SelectedIndex = 6;
            }
            else if (recording_duration == 60)
            {
                Recording_Duration_ComboBox.SelectedIndex = 7;
            }
            else
            {
                Recording_Duration_ComboBox.SelectedIndex = 0;
            }

            sem.Release();
        }

        void Beep(object sender, RoutedEventArgs e)
        {
            // Sends a fixed config command to the board. Unlike the other handlers, it does not
            // take the semaphore.
            board_shim.config_board(BoardShim.MindroveWifiConfigMode.BEEP);
        }

        void Boop(object sender, RoutedEventArgs e)
        {
            board_shim.config_board(BoardShim.MindroveWifiConfigMode.BOOP);
        }

        void Update(object sender, RoutedEventArgs e)
        {
            // Applies the config panel in order: channel count and device, filter states, bandpass
            // cutoffs and rollover time. It then saves the file, rebuilds the stream outlet and
            // returns to the graph.
            sem.WaitOne();

            //hide all visible labels
            for (int i = 0; i < N_active_channels; i++)
            {
                // Labels are hidden under the old count, because drawimg only touches those below
                // the new count and would leave extra ones visible.
                chlabels[i].Visibility = Visibility.Hidden;
            }

            //number of channels
            String cb = N_CH_ComboBox.SelectedValue.ToString();
            // Selected text sets device and channel count: arc gives 6, the 8-channel band 8, and
            // the 4-channel band and strip 4. Unknown text leaves both unchanged.
            if (cb == "arc")
            {
                N_active_channels = 6;
                device = (int)DEVICES.arc;
            }
            if (cb == "armband | legband 8ch")
            {
                N_active_channels = 8;
                device = (int)DEVICES.armband_legband_8ch;
            }
            if (cb == "armband | legband 4ch")
            {
                N_active_channels = 4;
                device = (int)DEVICES.armband_legband_4ch;
            }
            if (cb == "strip")
            {
                N_active_channels = 4;
                device = (int)DEVICES.strip;
            }
            

            //filter states: DC, notch, and bandpass
            if ((bool)DC_Checkbox.IsChecked == false)
            {
                DC_filter_state = 0;
            }
            else
            {
                DC_filter_state = 1;
            }

            // Notch state 1 selects the 50 Hz chain and 2 the 60 Hz chain. With neither box
            // checked, notching is off.
            if ((bool)Fifty_Hz.IsChecked == true)
            {
                Notch_filter_state = 1;
            }
            else
            if ((bool)Sixty_Hz.IsChecked == true)
            {
                Notch_filter_state = 2;
            }
            else
            {
                Notch_filter_state = 0;
            }

            if ((bool)BP_Checkbox.IsChecked == true)
            {
                //input received as string, convert to integer and run checks whether it is not negative and does not exceed Nyquist frequency
                string resultFL = Lower_Cutoff_Frequency_TextBox.Text;
                string resultFU = Upper_Cutoff_Frequency_TextBox.Text;

                // If either box fails to parse, the band filters and Bandpass_filter_state stay as
                // they were. TryParse still sets the failed field to 0.
                bool validFL = int.TryParse(resultFL, out fL);
                bool validFU = int.TryParse(resultFU, out fU);

                //run only if both values are valid integers
                if (validFL && validFU)
                {
                    //if minus, replace with 0
                    if (fL < 0)
                    {
                        // Clamping happens before the centre is computed, so the filters use the
                        // corrected values shown in the boxes.
                        fL = 0;
                    }
                    //if exceeds Nyquist, replace with Nyquist
                    if (fU > SAMPLING_RATE / 2)
                    {
                        fU = SAMPLING_RATE / 2;
                    }

                    //in case of any correction, display the corrected result in the textbox
                    Lower_Cutoff_Frequency_TextBox.Text = fL.ToString();
                    Upper_Cutoff_Frequency_TextBox.Text = fU.ToString();

                    // Example: 1 and 50 give a centre of 25.5, a bandwidth of 49 and a Q of about
                    // 0.52, and the normalised centre is 25.5/SAMPLING_RATE.
                    double centre = (fL + fU) / 2.0; //value needed for center frequency
                    double bw = Math.Abs(fU - fL); //absolute value needed if FreqL (lower cutoff) is above FreqU (upper cutoff)

                    // Three identical band filters are built, and filter() runs them one after
                    // another.
                    filters[10] = new Biquad_multiChan(8, 2, (centre / SAMPLING_RATE), (centre / bw), 0);
                    filters[11] = new Biquad_multiChan(8, 2, (centre / SAMPLING_RATE), (centre / bw), 0);
                    filters[12] = new Biquad_multiChan(8, 2, (centre / SAMPLING_RATE), (centre / bw), 0);

                    //the center frequency needs to be estimated as follows in the app, otherwise there; tipically slopes are not symmetric
                    //to the cut-off frequencies, except when the bandwidth is symetric like in the default setting

                    Bandpass_filter_state = 1;
                }
            }
            
            //steam/recording duration
            String s = Recording_Duration_ComboBox.SelectedValue.ToString();
            // Any text other than "None" must parse as whole minutes, because int.Parse throws
            // otherwise.
            if (s != "None")
            {
                recording_duration = int.Parse(s);
            }
            else
            {
                recording_duration = 0;
            }


            // Saving rebuilds visible_channels and the outlet, so a changed channel count alters
            // the CSV row and the stream width from the next tick on.
            update_config_file();
            switch_to_graph();

            sem.Release();
            
        }

        void Impedance_EEG(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();
            if ((string)IMU_Signal_Button.Content == "EEG")
            {
                IMU_Signal_Button.Content = "IMU signal";
                IMU_View.Visibility = Visibility.Hidden;
            }

            // With "EEG" as caption, the impedance view or the config panel is showing, so the
            // board goes back to EEG mode and the graph returns. Otherwise the controls are
            // locked, the impedance view opens and the board is set to impedance mode.
            if ((string)Impedance_EEG_Button.Content == "EEG")
            {
                if (Impedance_View.IsVisible)
                {
                    Test_External_Button.Content = "Generate test signal";
                }
                board_shim.config_board(BoardShim.MindroveWifiConfigMode.EEG_MODE);
                switch_to_graph();
                
            }
            else
            {               
                Impedance_EEG_Button.Content = "EEG";
                FFT_Graph_Button.IsEnabled = false;
                Test_External_Button.IsEnabled = false;
                IMU_Signal_Button.IsEnabled = false;
                Record_Save_Button.IsEnabled = false;
                Stream_Button.IsEnabled = false;
                Fill_Screen_Button.IsEnabled = false;
                Zoom_In_Button.IsEnabled = false;
                Zoom_Default_Button.IsEnabled = false;
                Zoom_Out_Button.IsEnabled = false;
                ZoomLabel.Visibility = Visibility.Hidden;
                Stretch_In_Button.IsEnabled = false;
                Stretch_Out_Button.IsEnabled = false;
                StretchLabel.Visibility = Visibility.Hidden;
                Trigger_Label.Visibility = Visibility.Hidden;
                Beep_Button.IsEnabled = false;
                Boop_Button.IsEnabled = false;

                Measurement_View.Visibility = Visibility.Hidden;
                FFT_View.Visibility = Visibility.Hidden;
                Impedance_View.Visibility = Visibility.Visible;

                // With four channels, three grid columns collapse to zero width. Otherwise the
                // columns share the width equally.
                if (N_active_channels == 4)
                {
                    col1.Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Pixel);
                    col2.Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Pixel);
                    col3.Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Pixel);
                }
                else
                {
                    col1.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                    col2.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                    col3.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                }

                board_shim.config_board(BoardShim.MindroveWifiConfigMode.IMP_MODE);
            }



            sem.Release();
        }

        void FFT_Graph(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();

            if ((string)IMU_Signal_Button.Content == "EEG")
            {
                IMU_Signal_Button.Content = "IMU signal";
                IMU_View.Visibility = Visibility.Hidden;
            }

            // "Graph" means the FFT view is open, so this returns to traces and restores the fill
            // and stretch controls. Stretch buttons are enabled only where the timespan can still
            // grow or shrink.
            if ((string)FFT_Graph_Button.Content == "Graph")
            {

                FFT_Graph_Button.Content = "FFT";
                FFT_View.Visibility = Visibility.Hidden;
                Measurement_View.Visibility = Visibility.Visible;

                Fill_Screen_Button.IsEnabled = true;

                if (seconds < BUFFER_WINDOW)
                {
                    Stretch_In_Button.IsEnabled = true;
                }
                if (seconds > 1)
                {
                    Stretch_Out_Button.IsEnabled = true;
                }
                StretchLabel.Visibility = Visibility.Visible;

            }
            else
            {

                FFT_Graph_Button.Content = "Graph";
                FFT_View.Visibility = Visibility.Visible;
                Measurement_View.Visibility = Visibility.Hidden;

                Fill_Screen_Button.IsEnabled = false;
                Stretch_In_Button.IsEnabled = false;
                Stretch_Out_Button.IsEnabled = false;
                StretchLabel.Visibility = Visibility.Hidden;

            }
            sem.Release();
        }

        void Test_External(object sender, RoutedEventArgs e)
        {

            sem.WaitOne();
            if ((string)IMU_Signal_Button.Content == "EEG")
            {
                IMU_Signal_Button.Content = "IMU signal";
                IMU_View.Visibility = Visibility.Hidden;
                Measurement_View.Visibility = Visibility.Visible;
            }

            // Toggles the board between test mode and EEG mode. The caption always names the other
            // choice.
            if ((string)Test_External_Button.Content == "External source")
            {

                Test_External_Button.Content = "Generate test signal";
                board_shim.config_board(BoardShim.MindroveWifiConfigMode.EEG_MODE);
            }
            else
            {
                Test_External_Button.Content = "External source";
                board_shim.config_board(BoardShim.MindroveWifiConfigMode.TEST_MODE);
            }
            sem.Release();
        }

        void Show_IMU(object sender, RoutedEventArgs e)
        {

            sem.WaitOne();

            // Leaving the IMU view reopens whichever of traces or FFT the FFT button caption says
            // was showing. Entering hides that view and shows IMU.
            if ((string)IMU_Signal_Button.Content == "EEG")
            {

                if ((string)FFT_Graph_Button.Content == "FFT")
                {
                    Measurement_View.Visibility = Visibility.Visible;
                }
                else
                {
                    FFT_View.Visibility = Visibility.Visible;
                }
                
                IMU_View.Visibility = Visibility.Hidden;
                IMU_Signal_Button.Content = "IMU signal";
            }
            else
            {

                if ((string)FFT_Graph_Button.Content == "FFT")
                {
                    Measurement_View.Visibility = Visibility.Hidden;
                }
                else
                {
                    FFT_View.Visibility = Visibility.Hidden;
                }
                
                IMU_View.Visibility = Visibility.Visible;
                IMU_Signal_Button.Content = "EEG";
            }

            sem.Release();
        }

        void Record_Save(object sender, RoutedEventArgs e)
        {

            // Stopping: the file is closed under the semaphore, so no tick writes into a closed
            // stream. Impedance is only re-enabled for devices other than the 8-channel one, and
            // neither is re-enabled while a stream is still running. Pending writes finish first.
            if ((string)Record_Save_Button.Content == "Save")
            {

                sem.WaitOne();
                sw_fw.Reset();
                Record_Save_Button.Content = "Record";
                Record_Save_Button.Background = new SolidColorBrush(Color.FromArgb(255, 224, 224, 224));
                if (N_active_channels != 8 && !streaming_in_progress)
                {
                    Impedance_EEG_Button.IsEnabled = true;
                }
                Config_Button.IsEnabled = !streaming_in_progress;
                file_write.Wait();
                filestream.Close();
                writing_in_progress = false;
                sem.Release();
            }
            else
            {
                // The save dialog opens before the semaphore is taken, so ticks keep running while
                // it is open.
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

                dlg.Filter = "CSV file (*.csv)|*.csv";
                dlg.InitialDirectory = Directory.GetCurrentDirectory();

                Nullable<bool> result = dlg.ShowDialog();
                if (result == true)
                {
                   
                    sem.WaitOne();

                    //load requested file name and hold
                    int lastDotIndex = dlg.FileName.LastIndexOf('.');
                    // The extension is cut at the last dot and a time suffix is added. Picking
                    // "run.csv" at 14:05:09 writes "run_14_05_09.csv", and rollover files use the
                    // same base name.
                    ofn = dlg.FileName.Substring(0, lastDotIndex);

                    //create initial file, enable file writing
                    string time = start.Add(sw.Elapsed).ToString("HH_mm_ss");                  
                    filestream = File.Create(ofn + "_" + time + ".csv");

                    //write header
                    string header = "sep=;\n";

                    for (int i = 0; i < N_active_channels; i++)
                    {
                        header += CH_LABELS[i] + ";";
                    }

                    for (int i = 8; i < CH_LABELS.GetLength(0); i++)
                    {
                        header += CH_LABELS[i] + ";";
                    }
                    header += "Timestamp\n";


                    byte[] info1 = System.Text.Encoding.ASCII.GetBytes(header);
                    file_write = filestream.WriteAsync(info1, 0, info1.Length);

                    // The header write is queued first, so file_write already holds a task when
                    // the first tick queues rows or a stop waits on it.
                    writing_in_progress = true;
                    sw_fw.Start();


                    Record_Save_Button.Content = "Save";
                    Record_Save_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));
                    // Impedance and config are locked for the whole recording. Save and Stream
                    // unlock them only when neither is still active.
                    Impedance_EEG_Button.IsEnabled = false;
                    Config_Button.IsEnabled = false;
                    sem.Release();
                }
            }
        }

        void Stream(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();

            if ((string)Stream_Button.Content == "End stream")
            {
                streaming_in_progress = false;
                Stream_Button.Content = "Start stream";
                Stream_Button.Background = new SolidColorBrush(Color.FromArgb(255, 224, 224, 224));
                // A recording still running keeps config and impedance locked.
                if (N_active_channels != 8 && !writing_in_progress)
                {
                    Impedance_EEG_Button.IsEnabled = true;
                }
                Config_Button.IsEnabled = !writing_in_progress;
            }
            else
            {
                Stream_Button.Content = "End stream";
                Stream_Button.Background = new SolidColorBrush(Color.FromArgb(255, 255, 80, 0));

                // Setting the flag is enough. The tick then pushes samples to the outlet built in
                // update_config_file.
                streaming_in_progress = true;
                Impedance_EEG_Button.IsEnabled = false;
                Config_Button.IsEnabled = false;
            }
            sem.Release();
        }

        void Fill_Screen(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();
            // Buttons and keys share the same callbacks, and both paths take the semaphore before
            // calling them.
            Fill_Screen_Callback();
            sem.Release();
        }

        void Zoom_In(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();
            Zoom_In_Callback();
            sem.Release();
        }

        void Zoom_Default(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();

            // Resets to the start-up scale, where a raw value of 10000 moves a trace 16 pixels.
            zoom = 1.6 / 1000.0;
            ZoomLabel.Content = "Zoom: " + zoom.ToString() + " * Raw";

            sem.Release();
        }

        void Zoom_Out(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();
            Zoom_Out_Callback();
            sem.Release();
        }

        void Stretch_In(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();
            Stretch_In_Callback();
            sem.Release();
        }

        void Stretch_Out(object sender, RoutedEventArgs e)
        {
            sem.WaitOne();
            Stretch_Out_Callback();
            sem.Release();
        }

        /// <summary>
        /// The session is released under the semaphore, so no tick is reading from the board while
        /// it is torn down. A running recording is closed first, after its queued writes.
        /// </summary>
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            sem.WaitOne();
            if (writing_in_progress)
            {
                file_write.Wait();
                filestream.Close();
                writing_in_progress = false;
            }
            // release_session is called only for a prepared session. An error is shown but does
            // not cancel the closing.
            if (board_shim.is_prepared())
            {
                try
                {
                    board_shim.release_session();
                }
                catch (BrainFlowException ex)
                {
                    MessageBox.Show((ex.ToString()), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Console.WriteLine(ex);
                }
            }
            sem.Release();
        }

        //internal execution of the filter
        double filter(double data, int index)
        {
            // Stages run in a fixed order: DC, then the notch chain for the chosen mains
            // frequency, then the band. Each process call gets the same channel index, and the two
            // notch states exclude each other.
            if (DC_filter_state == 1)
            {
                data = filters[0].process(data, index);
            }

            if (Notch_filter_state == 1)
            {
                for (int i = 1; i < 6; i++)
                {
                    data = filters[i].process(data, index);
                    //first harmonic is 50, second is 100, third is 150, fourth is 200, fifth is 250
                }
            }
            if (Notch_filter_state == 2)
            {
                for (int i = 6; i < 10; i++)
                {
                    data = filters[i].process(data, index);
                    //first harmonic is 60, second is 120, third is 180, fourth is 240
                }
            }
            if (Bandpass_filter_state == 1)
            {
                // Runs every slot from 10 to the end of the bank, so adding band slots there
                // extends the chain.
                for (int i = 10; i < filters.GetLength(0); i++)
                {
                    data = filters[i].process(data, index);
                }
            }
            return data;
        }

        private void drawimg(double[,] buffered_data, double[,] drawing_buffer)
        {

            try
            {
                //measurement view size
                int w = (int)(Measurement_View.ActualWidth - 30);
                int h = (int)(Measurement_View.ActualHeight);
                // Each channel gets a band of 2 * heightinc pixels with its baseline in the
                // middle. Example: 800 pixels high with 8 channels gives heightinc 50 and
                // baselines at 50, 151 and 252.
                int heightinc = h / (2 * N_active_channels);
                int shift = 40;

                //drawing
                canvas = new Mat(h, w, DepthType.Cv8U, 3);
               
                canvas.SetTo(new Emgu.CV.Structure.Bgr(255.0, 255.0, 255.0).MCvScalar);
                Emgu.CV.Structure.MCvScalar gray = new Emgu.CV.Structure.Bgr(192.0, 192.0, 192.0).MCvScalar;

                // One point per sample, so the timespan in seconds times the rate sets how many
                // points each trace has.
                int l = seconds * SAMPLING_RATE;
                for (int i = 0; i < N_active_channels; i++)
                {
                    if (colnum == 2)
                    {
                        // Two-column layout: i modulo half the count gives the row, and the first
                        // half goes left. Example: with 8 channels and heightinc 50, i = 5 gives
                        // row 1 and y = 6 * 50.5 = 303, and floor(10 / 8) = 1 puts it in the right
                        // half.
                        int y = (int)((2 * (2 * (i % (N_active_channels / 2)) + 1)) * (heightinc + 0.5));
                        double shift_ch = (Math.Floor(2.0 * i / (N_active_channels))) * (w / 2);
                        CvInvoke.Line(canvas, new System.Drawing.Point((int)(shift_ch + shift), y), new System.Drawing.Point((int)(shift_ch + w / 2), y), gray, 1);

                        //label
                        System.Windows.Point p0 = new System.Windows.Point(shift_ch, y - 15);
                        Canvas.SetLeft(chlabels[i], p0.X + 5);
                        Canvas.SetTop(chlabels[i], p0.Y);
                        chlabels[i].Visibility = Visibility.Visible;

                        System.Drawing.Point[] ls = new System.Drawing.Point[l];
                        // Walks back l steps from the write head, wrapping below zero, to the
                        // oldest sample in the window. This equals (buffer_pointer - l) mod
                        // N_DATA; for example, head 100, l 500 and N_DATA 5000 give 4600.
                        int j = buffer_pointer;
                        for (int k = 0; k < l; k++)
                        {
                            j = j == 0 ? N_DATA - 1 : j - 1;
                        }

                        for (int k = 0; k < l; k++)
                        {

                            // Integer math multiplies before dividing, so the points spread across
                            // the half width instead of collapsing to the left edge.
                            ls[k].X = k * (w / 2 - shift) / l + shift + (int)(shift_ch);
                            // Fill-screen reads the sweep buffer from column 0. The running view
                            // reads the ring from the oldest sample on, so the newest sample sits
                            // at the right edge.
                            if (fill_screen)
                                ls[k].Y = (int)(y - drawing_buffer[i, k] * zoom);
                            else
                                ls[k].Y = (int)(y - buffered_data[i, (j + k) % N_DATA] * zoom);
                        }
                        j = (j + l) % N_DATA;

                        CvInvoke.Polylines(canvas, ls, false, ch_colours[i], 1);
                    }
                    else
                    {
                        int y = (int)((2 * i + 1) * (heightinc + 0.5));
                        CvInvoke.Line(canvas, new System.Drawing.Point(shift, y), new System.Drawing.Point(shift + w, y), gray, 1);

                        //label
                        System.Windows.Point p0 = new System.Windows.Point(0, y - 15);
                        Canvas.SetLeft(chlabels[i], p0.X + 5);
                        Canvas.SetTop(chlabels[i], p0.Y);
                        chlabels[i].Visibility = Visibility.Visible;

                        System.Drawing.Point[] ls = new System.Drawing.Point[l];
                        int j = buffer_pointer;
                        for (int k = 0; k < l; k++)
                        {
                            j = j == 0 ? N_DATA - 1 : j - 1;
                        }

                        for (int k = 0; k < l; k++)
                        {

                            
                            // Example: with w 1000, shift 40 and l 500, point 250 lands at 250 *
                            // 960 / 500 + 40 = 520.
                            ls[k].X = k * (w - shift) / l + shift;
                            if (fill_screen)
                                ls[k].Y = (int)(y - drawing_buffer[i, k] * zoom);
                            else
                                ls[k].Y = (int)(y - buffered_data[i, (j + k) % N_DATA] * zoom);
                        }
                        j = (j + l) % N_DATA;
                        
                        CvInvoke.Polylines(canvas, ls, false, ch_colours[i], 1);
                    }
                }

                imgtodisp.Source = ToBitmapSource(canvas);
            }
            catch (Exception ex)
            {
                // Drawing errors are shown but not rethrown, so the tick still releases the
                // semaphore and restarts the timer.
                MessageBox.Show((ex.ToString()), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Console.WriteLine(ex);
            }

        }


        private void drawimu(double[,] buffered_data, double[,] drawing_buffer)
        {

            try
            {
                // IMU rows are plotted in two columns, with the first half of the rows on the
                // left. imulabels has six entries, so the board must report at most six accel and
                // gyro rows.
                int n_ch = I_ACCEL_CHANNELS.GetLength(0) + I_GYRO_CHANNELS.GetLength(0);

                //measurement view size
                int w = (int)(Measurement_View.ActualWidth - 30);
                int h = (int)(Measurement_View.ActualHeight);
                int heightinc = h / (2 * n_ch);
                int shift = 50;

                //drawing
                canvas = new Mat(h, w, DepthType.Cv8U, 3);

                
                canvas.SetTo(new Emgu.CV.Structure.Bgr(255.0, 255.0, 255.0).MCvScalar);
                Emgu.CV.Structure.MCvScalar gray = new Emgu.CV.Structure.Bgr(192.0, 192.0, 192.0).MCvScalar;

                int l = seconds * SAMPLING_RATE;
                for (int i = 0; i < n_ch; i++)
                {
                        int y = (int)((2*(2 * (i % (n_ch / 2)) + 1)) * (heightinc + 0.5));
                        double shift_ch = (Math.Floor(2.0 * i / (n_ch))) * (w / 2);
                        CvInvoke.Line(canvas, new System.Drawing.Point((int)(shift_ch + shift), y), new System.Drawing.Point((int)(shift_ch + w / 2), y), gray, 1);

                        //label
                        System.Windows.Point p0 = new System.Windows.Point(shift_ch, y - 15);
                        Canvas.SetLeft(imulabels[i], p0.X + 5);
                        Canvas.SetTop(imulabels[i], p0.Y);
                        imulabels[i].Visibility = Visibility.Visible;

                        System.Drawing.Point[] ls = new System.Drawing.Point[l];
                        int j = buffer_pointer;
                        for (int k = 0; k < l; k++)
                        {
                            j = j == 0 ? N_DATA - 1 : j - 1;
                        }

                        for (int k = 0; k < l; k++)
                        {

                            ls[k].X = k * (w / 2 - shift) / l + shift + (int)(shift_ch);
                            // Fixed scale of h / 196608, independent of zoom; for example, at 600
                            // pixels high a value of 32768 moves the trace 100 pixels. The running
                            // view reads from I_ACCEL_CHANNELS[0] + i, so gyro rows are expected
                            // right after the accel rows.
                            if (fill_screen)
                                ls[k].Y = (int)(y - drawing_buffer[I_EEG_CHANNELS.GetLength(0) + i, k] * h / (3.0 * 2 * 32 * 1024));
                            else
                                ls[k].Y = (int)(y - buffered_data[I_ACCEL_CHANNELS[0] + i, (j + k) % N_DATA] * h / (3.0 * 2 * 32 * 1024));
                        }
                        j = (j + l) % N_DATA;

                        CvInvoke.Polylines(canvas, ls, false, ch_colours[i], 1);
                }

                imutodisp.Source = ToBitmapSource(canvas);
            }
            catch (Exception ex)
            {
                MessageBox.Show((ex.ToString()), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Console.WriteLine(ex);
            }

        }



        public static BitmapSource ToBitmapSource(Mat image)
        {
            // GetHbitmap creates a GDI bitmap handle that WPF copies into a BitmapSource.
            // DeleteObject then frees the handle, and the using block disposes the drawing bitmap,
            // once per frame.
            using (System.Drawing.Bitmap source = image.Bitmap)
            {
                IntPtr ptr = source.GetHbitmap(); //obtain the Hbitmap

                BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    ptr,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                DeleteObject(ptr); //release the HBitmap
                return bs;
            }
        }

        private void compute_fft(double[,] data)
        {

            //define boundaries of what is delta, theta, alpha, beta, and gamma, and how many frequency components are there, compute resolution
            int[] band_limits_hz = new int[] { 0, 4, 7, 13, 30, 100 };
            int[] band_limits_bins = new int[6];
            int buffer_size = INTENSITY_WINDOW - 1;

            int len = data.GetLength(1);
            // Integer division gives whole bins per Hz. Example: one second of data means incr 1,
            // so each bin is 1 Hz and gamma uses bins 30 to 99. Only called on one-second reads,
            // since less than one second would give 0 and bands of zero width.
            float incr = len / SAMPLING_RATE;

            for (int i = 0; i < 6; i++)
            {
                band_limits_bins[i] = (int)(band_limits_hz[i] * (incr));
            }

            // Power spectrum summed over active channels for bins 0 to len/2. Gamma reads up to
            // bin 99, so a read needs at least 198 samples.
            double[] amp_acc = new double[len / 2 + 1];

            for (int i = 0; i < len / 2 + 1; i++)
            {
                amp_acc[i] = 0;
            }

            //fft 
            for (int j = 0; j < N_active_channels; ++j)
            {

                // Each channel's second becomes a complex column pair, the real part plus a zero
                // imaginary part, transformed in place. Only data rows below N_active_channels are
                // used, so the EEG rows must come first.
                Emgu.CV.Matrix<double> X = new Emgu.CV.Matrix<double>(len, 2);
                for (int i = 0; i < len; i++)
                {
                    X.Data[i, 0] = data[j, i];
                    X.Data[i, 1] = 0;
                }

                CvInvoke.Dft(X, X, Emgu.CV.CvEnum.DxtType.Forward, 0);

                // Bin 0 is never accumulated, so the DC term stays zero and is left out of delta.
                // Each bin adds |X|^2 divided by len * N_active_channels, which is the mean over
                // channels.
                for (int i = 1; i < len / 2 + 1; i++)
                {
                    amp_acc[i] = amp_acc[i] + (Math.Pow(X.Data[i, 0], 2) + Math.Pow(X.Data[i, 1], 2)) / (len*N_active_channels); //normalized, only amplitudes (actual values are non-relatable) - content of this file is never saved in any case
                }
            }


            //get avg amplitudes and push through buffer
            for (int i = 0; i < 5; ++i)
            {
                // History shift: each band drops its oldest column, and the new band mean goes
                // into the last one. With incr at 1, the band widths in bins are 4, 3, 6, 17 and
                // 70.
                for (int j = 0; j < buffer_size; j++)
                {
                    intensities[i, j] = intensities[i, j + 1];
                }
                intensities[i, buffer_size] = 0;
                int ll = band_limits_bins[i + 1] - band_limits_bins[i];

                for (int j = 0; j < ll; j++)
                {
                    intensities[i, buffer_size] = intensities[i, buffer_size] + amp_acc[band_limits_bins[i] + j];
                }
                if (i == 0)
                {
                    intensities[i, buffer_size] = intensities[i, buffer_size] - amp_acc[0]; //remove DC component
                }

                intensities[i, buffer_size] = intensities[i, buffer_size] / ll;

                // Every tenth call, the bar becomes the mean of the last ten history values. The
                // counter below cycles from 0 to 9.
                if (fft_barchart_counter == 9)
                {
                    fft_bar[i] = 0;
                    for (int j = 0; j < 10; j++)
                    {
                        fft_bar[i] = fft_bar[i] + intensities[i, buffer_size - j];
                    }

                    fft_bar[i] = fft_bar[i] / 10;
                }
            }
            fft_barchart_counter = fft_barchart_counter == 9 ? 0 : fft_barchart_counter + 1;



            //normalize bars
            double fft_bar_max = 0;
            // Bars are scaled by their largest value; for example, 2, 4, 1, 0.5 and 0.1 become
            // 0.5, 1, 0.25, 0.125 and 0.025. All zeros are left as they are, so there is no
            // division by zero.
            for (int i = 0; i < 5; i++)
            {
                fft_bar_max = fft_bar[i] > fft_bar_max ? fft_bar[i] : fft_bar_max;
            }

            if (fft_bar_max > 0)
            {
                for (int i = 0; i < 5; i++)
                {
                    fft_bar[i] = (fft_bar[i] / fft_bar_max);
                }
            }
        }

        private void drawfft(double[,] intensities)
        {

            //barchar
            int h1 = (int)(FFT_Instance.ActualHeight - 30);
            //history
            int h2 = (int)(FFT_History.ActualHeight);
            // Bars: rect_width splits the width that remains after 10 * shift of gaps. Example: a
            // width of 580 gives 100-pixel bars at x = 8, 124, 240, 356 and 472.
            int shift = 8;
            int heightinc = h2 / 5;
            int w1 = (int)(FFT_Instance.ActualWidth);
            int w2 = (int)(FFT_History.ActualWidth - 90);
            int rect_width = (w1 - 10 * shift) / 5;

            ffttodisp1.Children.Clear();
            ffttodisp1.Width = w1;
            ffttodisp1.Height = h1;

            canvas2 = new Mat(h2, w2, DepthType.Cv8U, 3);


            canvas2.SetTo(new Emgu.CV.Structure.Bgr(255.0, 255.0, 255.0).MCvScalar);

            for (int i = 0; i < 5; i++)
            {
                int xshift = i * (2 * shift + rect_width) + shift;
                // Bar height scales the normalised value by the drawable height less 30. The top
                // is set so that bars rise from the bottom edge.
                int height = (int)(fft_bar[i] * (h1-30));

                System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
                rect.Width = rect_width;
                rect.Height = height;

                rect.RadiusX = 10;
                rect.RadiusY = 10;

                ffttodisp1.Children.Add(rect);

                Canvas.SetLeft(rect, xshift); //center bars

                Canvas.SetTop(rect, h1 - 1 - height);

                rect.Fill = violets[i];


                //history
                Emgu.CV.Structure.MCvScalar gray = new Emgu.CV.Structure.Bgr(192.0, 192.0, 192.0).MCvScalar;
                // Each band gets a baseline 10 pixels above the bottom of its fifth of the history
                // panel. Values use the same zoom as the traces and are spread across w2 in
                // INTENSITY_WINDOW steps.
                int y = (i + 1) * heightinc - 10;
                CvInvoke.Line(canvas2, new System.Drawing.Point(0, y), new System.Drawing.Point(0 + w2, y), gray, 1);

                System.Drawing.Point[] ls = new System.Drawing.Point[INTENSITY_WINDOW];

                for (int k = 0; k < INTENSITY_WINDOW; k++)
                {
                    ls[k].X = k * w2 / INTENSITY_WINDOW;
                    ls[k].Y = (int)(y - intensities[i, k] * zoom); //shifted fft same as data for consistency
                }
                Emgu.CV.Structure.MCvScalar colour = new Emgu.CV.Structure.Bgr(255.0, 0.0, i * 64.0).MCvScalar;
                CvInvoke.Polylines(canvas2, ls, false, colour, 1);
            }

            // The bitmap is copied before taking its handle. The handle is deleted after
            // conversion, as in ToBitmapSource, and both bitmaps are disposed.
            System.Drawing.Bitmap frame = canvas2.Bitmap;
            System.Drawing.Bitmap source = new System.Drawing.Bitmap(frame);

            IntPtr ptr = source.GetHbitmap(); //obtain the Hbitmap

            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                ptr,
                IntPtr.Zero,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());

            ffttodisp2.Source = bs;
            DeleteObject(ptr); //release the HBitmap
            source.Dispose();
            frame.Dispose();

        }

        private void drawimp(double[,] data)
        {
            int l = data.GetLength(1);
            int maxhImpedance = 400; //range
            int w = (int)(MainGrid.ActualWidth);
            // With 6 active channels there are nine bars, otherwise six. Slots j run from 9 - ncol
            // to 9 with slot 6 skipped: six bars use 3, 4, 5, 7, 8 and 9, and nine bars use 0 to 9
            // without 6.
            int ncol = N_active_channels == 6 ? 9 : 6;
            int barwidth = (int)(MainGrid.ActualWidth / ncol);
            int h = (int)(MainGrid.ActualHeight - 110);
            int shift = 10;
            int rect_width = (int)(0.66 * barwidth);

            imptodisp.Children.Clear();
            imptodisp.Width = w;
            imptodisp.Height = h;

            for (int j = 9-ncol; j < 10; ++j)
            {
                if (j != 6)
                {                  
                    //drawing absolute impedance measurements
                    double acc = 0;
                    for (int i = 0; i < l; i++)
                    {
                        // Impedance rows are addressed by fixed position after the 8 EEG rows.
                        acc += data[8 + j, i];
                    }

                    float Impedance = (float)acc / (500 * l); //Sine wafeform amplitude 0.5 V
                    // The mean per slot divided by 500, clamped at zero, is shown in kOhm.
                    // Example: a mean of 100000 gives 200, which is half of the 400 full-scale bar
                    // and coloured yellow.
                    Impedance = Impedance < 0 ? 0 : Impedance;

                    // Bar position: slots above 6 shift down by one to close the gap, and with six
                    // bars by 3 more so the first bar is at 0. Example: with six bars, slot 7
                    // becomes 6 and then 3.
                    int x = j > 6 ? j - 1 : j;
                    x = ncol == 6 ? x - 3 : x;
                    int xshift = x * barwidth + (barwidth - rect_width) / 2; //center bars
                    int vrRaw = h - 2 * shift;

                    // Math.Min caps the fraction at 1, so values above 400 draw a full-height bar.
                    int height1 = (int)(vrRaw * Math.Min(Impedance / maxhImpedance, 1f));
                    height1 = height1 > vrRaw ? vrRaw : height1;


                    string prb = "";
                    // Each slot has a fixed pair name, used only in its label.
                    switch (j)
                    {
                        case 0:
                            prb = "Ch6-REF";
                            break;
                        case 1:
                            prb = "Ch5-Ch6";
                            break;
                        case 2:
                            prb = "Ch4-Ch5";
                            break;
                        case 3:
                            prb = "Ch3-Ch4";
                            break;
                        case 4:
                            prb = "Ch2-Ch3";
                            break;
                        case 5:
                            prb = "Ch1-Ch2";
                            break;
                        case 6:
                            prb = "Ch4-REF";
                            break;
                        case 7:
                            prb = "DRL-REF";
                            break;
                        case 8:
                            prb = "Ch3-DRL";
                            break;
                        case 9:
                            prb = "Ch1-DRL";
                            break;
                    }

                    //labels
                    int ohm = (int)Math.Round(Impedance);
                    implabels[j].Content = prb + ":\n" + ohm.ToString() + " kOhm";


                    System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
                    rect.Width = rect_width;
                    rect.Height = height1;

                    rect.RadiusX = 10;
                    rect.RadiusY = 10;

                    imptodisp.Children.Add(rect);

                    Canvas.SetLeft(rect, xshift);

                    Canvas.SetTop(rect, h - shift - height1 + 10);

                    // Colour thresholds: up to 150 is green, up to 400 yellow, and anything above
                    // red.
                    if (Impedance <= 150)
                    {
                        rect.Fill = green;
                    }
                    else if (Impedance <= 400)
                    {
                        rect.Fill = yellow;
                    }
                    else
                    {
                        rect.Fill = red;
                    }
                }
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

            // R toggles fill-screen. The Shift keys zoom out or in while the signal side is shown,
            // and the Ctrl keys change the timespan only while traces are showing, LeftCtrl
            // widening and RightCtrl narrowing it.
            sem.WaitOne();

            if (e.Key == System.Windows.Input.Key.R)
            {
                Fill_Screen_Callback();
            }

            if (e.Key == System.Windows.Input.Key.LeftShift && (string)Impedance_EEG_Button.Content == "Impedance")
            {
                Zoom_Out_Callback();
            }

            if (e.Key == System.Windows.Input.Key.RightShift && (string)Impedance_EEG_Button.Content == "Impedance")
            {
                Zoom_In_Callback();
            }

            if (e.Key == System.Windows.Input.Key.LeftCtrl && (string)FFT_Graph_Button.Content == "FFT" && (string)Impedance_EEG_Button.Content == "Impedance")
            {
                Stretch_In_Callback();
            }

            if (e.Key == System.Windows.Input.Key.RightCtrl && (string)FFT_Graph_Button.Content == "FFT" && (string)Impedance_EEG_Button.Content == "Impedance")
            {
                Stretch_Out_Callback();
            }
            sem.Release();
        }


        private void switch_to_graph()
        {

            // Called under the semaphore by the init phase, Update and Impedance_EEG. It
            // re-enables the measurement controls and disables Connect; Impedance stays off with 8
            // channels.
            Impedance_EEG_Button.Content = "Impedance";

            if (N_active_channels == 8)
            {
                Impedance_EEG_Button.IsEnabled = false;
            }
            else
            {
                Impedance_EEG_Button.IsEnabled = true;
            }

            FFT_Graph_Button.Content = "FFT";
            Connect_Button.IsEnabled = false;
            FFT_Graph_Button.IsEnabled = true;
            Test_External_Button.IsEnabled = true;
            IMU_Signal_Button.IsEnabled = true;
            Record_Save_Button.IsEnabled = true;
            Stream_Button.IsEnabled = true;
            Fill_Screen_Button.IsEnabled = true;
            Zoom_In_Button.IsEnabled = true;
            Zoom_Default_Button.IsEnabled = true;
            Zoom_Out_Button.IsEnabled = true;
            ZoomLabel.Visibility = Visibility.Visible;
            // Stretch buttons are enabled only if the timespan can still move in that direction.
            // Neither is disabled here, because the stretch callbacks handle that.
            if (seconds < BUFFER_WINDOW)
            {
                Stretch_In_Button.IsEnabled = true;
            }
            if (seconds > 1)
            {
                Stretch_Out_Button.IsEnabled = true;
            }
            StretchLabel.Visibility = Visibility.Visible;
            Trigger_Label.Visibility = Visibility.Visible;
            Beep_Button.IsEnabled = true;
            Boop_Button.IsEnabled = true;

            Impedance_View.Visibility = Visibility.Hidden;
            Config_View.Visibility = Visibility.Hidden;

            Measurement_View.Visibility = Visibility.Visible;


        }

        private void Fill_Screen_Callback()
        {

            // The caption names the mode that the next click switches to.
            if (fill_screen)
            {
                fill_screen = false;
                Fill_Screen_Button.Content = "Fill screen";
                
            }
            else
            {
                fill_screen = true;
                Fill_Screen_Button.Content = "Running view";
            }
        }

        private void Zoom_In_Callback()
        {

            // Each step multiplies the scale by 5 or by 0.2, so one step in and one step out
            // return to the previous value, up to floating-point rounding.
            zoom = 5 * zoom;
            ZoomLabel.Content = "Zoom: " + zoom.ToString() + " * Raw";
        }

        private void Zoom_Out_Callback()
        {

            zoom = 0.2 * zoom;
            ZoomLabel.Content = "Zoom: " + zoom.ToString() + " * Raw";
        }

        private void Stretch_In_Callback()
        {

            int old_width = seconds * SAMPLING_RATE;
            // Example: at 2 s and 250 samples per second, the old width is 500, seconds becomes 3,
            // and columns 500 to 4999 are zeroed in every drawing row.
            seconds = seconds == BUFFER_WINDOW ? BUFFER_WINDOW : seconds + 1;
            if (seconds == BUFFER_WINDOW)
            { Stretch_In_Button.IsEnabled = false; }
            Stretch_Out_Button.IsEnabled = true;
            StretchLabel.Content = "Timespan: " + seconds.ToString() + " s";

            // Stale sweep samples beyond the old width would otherwise show up when the timespan
            // grows. The range from the old width to the end is zeroed in every row, IMU included.
            for (int i = 0; i < drawing_buffer.GetLength(0); i++)
            {
                for (int j = old_width; j < N_DATA; j++)
                {
                    drawing_buffer[i, j] = 0;
                }
            }
        }

        private void Stretch_Out_Callback()
        {

            // Shrinking needs no clearing, because the sweep pointer wraps at the smaller width on
            // the next sample.
            seconds = seconds == 1 ? 1 : seconds - 1;
            if (seconds == 1)
            { Stretch_Out_Button.IsEnabled = false; }
            Stretch_In_Button.IsEnabled = true;
            StretchLabel.Content = "Timespan: " + seconds.ToString() + " s";
        }

        private void load_config()
        {
            try
            {
                // The file's first line holds up to five space-separated numbers: channel count,
                // device, DC state, notch state and filter-dialog flag. Missing trailing fields
                // keep their current values. Example: "6 2 1 0 1" means 6 channels, arc, DC on, no
                // notch and no dialog.
                using (StreamReader sr = File.OpenText(cfn))
                {
                    String s = sr.ReadLine();
                    String[] sarr = s.Split(new char[] { ' ' }); //at least 1 character in the file will be there due to set defauls in the catch clause

                    if (sarr.GetLength(0) > 0)
                    {                       
                        // TryParse writes 0 when a field does not parse. For the channel count, 0
                        // fails the check below and becomes 8, but 0 is a valid value for device,
                        // DC, notch and the dialog flag.
                        int.TryParse(sarr[0], out N_active_channels);

                        if (N_active_channels != 4 && N_active_channels != 6 && N_active_channels != 8) //armband, legband, arc, strip
                        {
                            N_active_channels = 8;
                        }

                        if (sarr.GetLength(0) > 1)
                        {
                            int.TryParse(sarr[1], out device);
                            // Device must be a valid DEVICES index, counted from the enum's names.
                            if (device < 0 || device >= System.Enum.GetNames(typeof(DEVICES)).Length)
                            {
                                device = 0;
                            }

                            if (sarr.GetLength(0) > 2)
                            {                                
                                int.TryParse(sarr[2], out DC_filter_state);

                                if (DC_filter_state != 0 && DC_filter_state != 1) //by default
                                {
                                    DC_filter_state = 1;
                                }

                                if (sarr.GetLength(0) > 3)
                                {

                                    int.TryParse(sarr[3], out Notch_filter_state);

                                    if (Notch_filter_state != 0 && Notch_filter_state != 1 && Notch_filter_state != 2)
                                    {
                                        Notch_filter_state = 0;
                                    }
                                             
                                    if (sarr.GetLength(0) > 4)
                                    {

                                        int.TryParse(sarr[4], out Filter_dialog_disabled);

                                        if (Filter_dialog_disabled != 0 && Filter_dialog_disabled != 1)
                                        {
                                            Filter_dialog_disabled = 0;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A missing file, or an empty one where ReadLine returns null and Split throws,
                // ends up here. The defaults apply, but device keeps its current value.
                Console.WriteLine(e);

                //if not - use default and create new file by overwriting
                N_active_channels = N_ACTIVE_CHANNELS_DEFAULT;
                DC_filter_state = DC_FILTER_STATE_DEFAULT;
                Notch_filter_state = NOTCH_FILTER_STATE_DEFAULT;
                Filter_dialog_disabled = FILTER_DIALOG_DISABLED_DEFAULT;
            }

            //propagate new state even if there was none
            update_config_file();
            
        }

        private void update_config_file()
        {

            //LSL.XML
            try //also write for first usage
            {
                //number of used channels
                visible_channels = new int[N_active_channels + I_ACCEL_CHANNELS.GetLength(0) + I_GYRO_CHANNELS.GetLength(0) + 3]; //package number and 2 MCU-based

                //declaration of stream
                info = new StreamInfo("MindRoveStream", "EEG", visible_channels.GetLength(0), SAMPLING_RATE, channel_format_t.cf_double64, "0");
                // visible_channels has N_active_channels + accel + gyro + 3 entries: active
                // channels, then battery, trigger, accel and gyro, with the package number last.
                // With 8 channels and three accel and three gyro rows, that makes 17 entries, and
                // the stream is declared with that count at SAMPLING_RATE.
                info.desc().append_child_value("manufacturer", "Neurovo");

                // The model text matches the combo texts that Update reads.
                if (device == (int)DEVICES.armband_legband_8ch)
                {
                    info.desc().append_child_value("model", "armband | legband 8ch");
                }
                else if (device == (int)DEVICES.arc)
                {
                    info.desc().append_child_value("model", "arc");
                }
                else if (device == (int)DEVICES.strip)
                {
                    info.desc().append_child_value("model", "strip");
                }
                else
                {
                    info.desc().append_child_value("model", "armband | legband 4ch");
                }

                XMLElement channels = info.desc().append_child("channels");

                //channels (based on visualizer)
                for (int i = 0; i < N_active_channels; i++)
                {
                    // Active channels map straight to rows 0 onwards, the same assumption the tick
                    // uses for filtering.
                    visible_channels[i] = i;
                    XMLElement c = channels.append_child("channel");
                    c.append_child_value("unit", "microvolts");
                    c.append_child_value("scaling_factor", "0.0045");
                    c.append_child_value("label", CH_LABELS[i]);
                    // Channels are typed EMG with 8 active and EEG otherwise.
                    if (N_active_channels == 8)
                    {
                        c.append_child_value("type", "EMG");
                    }
                    else
                    {
                        c.append_child_value("type", "EEG");
                    }


                    //additional description
                    XMLElement hw = c.append_child("hardware");
                    hw.append_child_value("manufacturer", "Neurovo");
                    hw.append_child_value("material", "Conductive fabric/Platinum");

                    // Filtering metadata reflects the DC and notch states at save time. The band
                    // stage is not described.
                    if (DC_filter_state == 1 || Notch_filter_state != 0)
                    {
                        c.append_child("filtering");
                        
                        if (DC_filter_state == 1)
                        {
                            XMLElement f = c.append_child("highpass");
                            f.append_child_value("type", "IIR");
                            // getFc() is normalised, so multiplying it by SAMPLING_RATE gives Hz
                            // again. Bandwidth in Hz is that centre divided by Q.
                            f.append_child_value("cutoff", (filters[0].getFc() * SAMPLING_RATE).ToString());
                            f.append_child_value("design", "Biquad");
                            f.append_child_value("order", "2");
                        }
                        
                        if (Notch_filter_state == 1)
                        {
                            for (int j = 0; j < 5; j++)
                            {
                                XMLElement f = c.append_child("notch");
                                f.append_child_value("type", "IIR");
                                f.append_child_value("design", "Biquad");
                                f.append_child_value("center", (filters[j + 1].getFc()*SAMPLING_RATE).ToString());
                                f.append_child_value("bandwidth", (filters[j + 1].getFc() * SAMPLING_RATE / filters[j + 1].getQ()).ToString()); //Q is defined as fc/dF, so dF in Hz is fc/Q
                                f.append_child_value("order", "2");
                            }
                        }

                        if (Notch_filter_state == 2)
                        {
                            for (int j = 0; j < 4; j++) //4 not 5 to not include Nyquist frequency
                            {
                                XMLElement f = c.append_child("notch");
                                f.append_child_value("type", "IIR");
                                f.append_child_value("design", "Biquad");
                                f.append_child_value("center", (filters[j + 6].getFc()*SAMPLING_RATE).ToString());
                                f.append_child_value("bandwidth", (filters[j + 6].getFc() * SAMPLING_RATE / filters[j + 6].getQ()).ToString());
                                f.append_child_value("order", "2");
                            }
                        }
                    }
                }

                //Vbat for final graph
                visible_channels[N_active_channels] = I_BATTERY_CHANNEL;
                XMLElement vb = channels.append_child("channel");
                vb.append_child_value("unit", "millivolts");
                vb.append_child_value("scaling_factor", "1");
                vb.append_child_value("label", CH_LABELS[8]);
                vb.append_child_value("type", "Other");

                //trigger
                visible_channels[N_active_channels + 1] = I_OTHER_CHANNELS[0];
                // Trigger is the first of the "other" rows. The firmware check in the tick reads
                // the second one.
                XMLElement trg = channels.append_child("channel");
                trg.append_child_value("unit", "1");
                trg.append_child_value("scaling_factor", "1");
                trg.append_child_value("label", CH_LABELS[9]);
                trg.append_child_value("type", "Other");


                //acc
                for (int i = 0; i < I_ACCEL_CHANNELS.GetLength(0); i++)
                {
                    // Accel labels start at CH_LABELS 10 and gyro labels at 13, so three of each
                    // fit the label table.
                    visible_channels[N_active_channels + 2 + i] = I_ACCEL_CHANNELS[i];
                    XMLElement c = channels.append_child("channel");
                    c.append_child_value("unit", "g");
                    c.append_child_value("scaling_factor", "0.061035");
                    c.append_child_value("label", CH_LABELS[10 + i]);
                    c.append_child_value("type", "ACC");
                }

                //gyro
                for (int i = 0; i < I_GYRO_CHANNELS.GetLength(0); i++)
                {
                    visible_channels[N_active_channels + 2 + I_ACCEL_CHANNELS.GetLength(0) + i] = I_GYRO_CHANNELS[i];
                    XMLElement c = channels.append_child("channel");
                    c.append_child_value("unit", "dps");
                    c.append_child_value("scaling_factor", "0.015267");
                    c.append_child_value("label", CH_LABELS[13 + i]);
                    c.append_child_value("type", "GYRO");
                }

                //package number as the last channel
                visible_channels[visible_channels.GetLength(0) - 1] = I_PACKAGE_NUM_CHANNEL;
                // The package number fills the last slot, matching the N column of the CSV header.
                XMLElement ctn = channels.append_child("channel");
                ctn.append_child_value("unit", "1");
                ctn.append_child_value("scaling_factor", "1");
                ctn.append_child_value("label", CH_LABELS[16]);
                ctn.append_child_value("type", "Other");

                // A new outlet replaces the previous one on every save. A chunk size of 0 and a
                // maximum buffer of 360 seconds are passed to the LSL constructor.
                outlet = new StreamOutlet(info, 0, 360);

            }
            catch (Exception e)
            {

                Console.WriteLine(e);

                // A failure here shows a message, but the config file below is still written.
                MessageBox.Show("Configuration error!" + '\n' + "Please, install Microsoft Visual C++ Redistributable (2015-2022)!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                
            }

            try
            {
                //save the current config
                string s = N_active_channels.ToString() + " " + device.ToString() + " " + DC_filter_state.ToString() + " " + Notch_filter_state.ToString() + " " + Filter_dialog_disabled.ToString(); //report the actual state of application based on all bits/options
                // Written in the same field order that load_config reads.
                File.WriteAllText(cfn, s);
            }
            catch (Exception e) {
                
                Console.WriteLine(e);

                MessageBox.Show("Config file cannot be created!" + '\n' + "Please, check the permissions of the folder/drive containing the app!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //Event Log
        private static void OnEntryWritten(object source, EntryWrittenEventArgs e)
        {

            // The event arguments are not used. The newest Application entry is read instead and
            // kept only when it mentions Visualizer.exe. The static flag hands it to the next
            // timer tick, which writes it on the UI thread. Reports not yet written are kept.
            EventLog log = new EventLog("Application");
            // Reads the newest entry by index, and closes the log before the text is checked.
            int size = log.Entries.Count - 1;
            string message = log.Entries[size].Message;
            log.Close();

            if (!message.Contains("Visualizer.exe"))
            {
                return;
            }
            lock (log_lock)
            {
                // Text is appended, so reports that no tick has written yet pile up until one
                // does.
                log_string += message;
                new_log = true;
            }
        }
    }
}

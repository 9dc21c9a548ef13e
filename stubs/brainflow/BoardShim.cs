// Stand-in for the board SDK (namespace brainflow) of the 8-channel WiFi EEG/EMG board, a device
// that can't be had here. It plays board 38 in the data layout the Visualizer relies on: after
// start_stream, samples accrue at 500 Hz by the clock, each computed from its sample number.
using System;
using System.Diagnostics;

namespace brainflow
{
    public class BrainFlowInputParams
    {
    }

    public class BrainFlowException : Exception
    {
        public BrainFlowException(string message) : base(message)
        {
        }
    }

    public class BoardShim
    {
        public enum MindroveWifiConfigMode { EEG_MODE, IMP_MODE, TEST_MODE, BEEP, BOOP }

        //board 38: EEG rows first, then resistance, battery (mV), trigger, accelerometer, gyro,
        //package number and the firmware flag (0 would mean incompatible firmware)
        private const int BOARD_ID = 38;
        private const int SAMPLING_RATE = 500;
        private const int NUM_ROWS = 28;
        private const int BATTERY_CHANNEL = 18;
        private const int PACKAGE_NUM_CHANNEL = 26;
        private static readonly int[] EEG_CHANNELS = { 0, 1, 2, 3, 4, 5, 6, 7 };
        private static readonly int[] RESISTANCE_CHANNELS = { 8, 9, 10, 11, 12, 13, 14, 15, 16, 17 };
        private static readonly int[] OTHER_CHANNELS = { 19, 27 };
        private static readonly int[] ACCEL_CHANNELS = { 20, 21, 22 };
        private static readonly int[] GYRO_CHANNELS = { 23, 24, 25 };

        //raw EEG units are microvolts divided by this scale; 1 g is 16384 raw accelerometer units
        private const double UV_SCALE = 0.0045;
        private const double ONE_G = 16384;

        bool prepared = false;
        Stopwatch clock = null; //runs from start_stream
        int buffer_size;
        MindroveWifiConfigMode mode = MindroveWifiConfigMode.EEG_MODE;
        long trigger_sample = -1;
        double trigger_value;

        public BoardShim(int board_id, BrainFlowInputParams input_params)
        {
            check(board_id);
        }

        private static void check(int board_id)
        {
            if (board_id != BOARD_ID)
            {
                throw new BrainFlowException("Unsupported board id " + board_id);
            }
        }

        private void check_prepared()
        {
            if (!prepared)
            {
                throw new BrainFlowException("Board session is not prepared");
            }
        }

        public static void enable_dev_board_logger()
        {
        }

        public static int get_sampling_rate(int board_id) { check(board_id); return SAMPLING_RATE; }
        public static int get_num_rows(int board_id) { check(board_id); return NUM_ROWS; }
        public static int[] get_eeg_channels(int board_id) { check(board_id); return (int[])EEG_CHANNELS.Clone(); }
        public static int[] get_resistance_channels(int board_id) { check(board_id); return (int[])RESISTANCE_CHANNELS.Clone(); }
        public static int[] get_accel_channels(int board_id) { check(board_id); return (int[])ACCEL_CHANNELS.Clone(); }
        public static int[] get_gyro_channels(int board_id) { check(board_id); return (int[])GYRO_CHANNELS.Clone(); }
        public static int[] get_other_channels(int board_id) { check(board_id); return (int[])OTHER_CHANNELS.Clone(); }
        public static int get_package_num_channel(int board_id) { check(board_id); return PACKAGE_NUM_CHANNEL; }
        public static int get_battery_channel(int board_id) { check(board_id); return BATTERY_CHANNEL; }

        public void prepare_session()
        {
            prepared = true;
        }

        public bool is_prepared()
        {
            return prepared;
        }

        public void start_stream(int buffer_size, string streamer)
        {
            check_prepared();
            this.buffer_size = buffer_size;
            trigger_sample = -1;
            clock = Stopwatch.StartNew();
        }

        //samples that have accrued since start_stream
        private long sample_count()
        {
            return clock == null ? 0 : (long)(clock.Elapsed.TotalSeconds * SAMPLING_RATE);
        }

        public void config_board(MindroveWifiConfigMode config)
        {
            check_prepared();
            if (config == MindroveWifiConfigMode.BEEP || config == MindroveWifiConfigMode.BOOP)
            {
                //the mark goes into the next sample
                trigger_sample = sample_count();
                trigger_value = config == MindroveWifiConfigMode.BEEP ? 1 : 2;
            }
            else
            {
                mode = config;
            }
        }

        //the newest samples, left in the buffer
        public double[,] get_current_board_data(int num_samples)
        {
            check_prepared();
            long total = sample_count();
            int count = (int)Math.Min(num_samples, Math.Min(total, buffer_size));
            double[,] data = new double[NUM_ROWS, count];
            for (int j = 0; j < count; j++)
            {
                long s = total - count + j;
                double t = (double)s / SAMPLING_RATE;
                for (int ch = 0; ch < EEG_CHANNELS.Length; ch++)
                {
                    double uv;
                    if (mode == MindroveWifiConfigMode.TEST_MODE)
                    {
                        //1 Hz square test signal of 200 microvolts
                        uv = (s / (SAMPLING_RATE / 2)) % 2 == 0 ? 200 : -200;
                    }
                    else
                    {
                        //300 microvolts of offset, a rhythm of 8 to 15 Hz and 50 Hz mains hum
                        uv = 300 + 20 * Math.Sin(2 * Math.PI * (8 + ch) * t) + 30 * Math.Sin(2 * Math.PI * 50 * t);
                    }
                    data[EEG_CHANNELS[ch], j] = uv / UV_SCALE;
                }
                for (int r = 0; r < RESISTANCE_CHANNELS.Length; r++)
                {
                    //the app shows the mean over 500 as kOhm: 20 to 470 kOhm across the pairs
                    data[RESISTANCE_CHANNELS[r], j] = mode == MindroveWifiConfigMode.IMP_MODE ? (20 + 50 * r) * 500 : 0;
                }
                data[BATTERY_CHANNEL, j] = 3900;
                data[OTHER_CHANNELS[0], j] = s == trigger_sample ? trigger_value : 0;
                data[ACCEL_CHANNELS[2], j] = ONE_G;
                data[PACKAGE_NUM_CHANNEL, j] = s;
                data[OTHER_CHANNELS[1], j] = 1;
            }
            return data;
        }

        public void release_session()
        {
            check_prepared();
            prepared = false;
            clock = null;
        }
    }
}

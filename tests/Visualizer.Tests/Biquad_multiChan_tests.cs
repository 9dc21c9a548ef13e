/*
 * Feeds generated signals one sample at a time through Biquad_multiChan sections and checks the
 * output peak against each filter's expected gain. Every frequency is divided by 500 because the
 * constructor takes Fc as a fraction of the sampling rate. Type codes 1, 3 and 2 are used for the
 * DC, notch and band-pass cases.
 */
using System;
using Xunit;

namespace Visualizer.Tests
{
    // The filters as MainWindow builds them, at its 500 Hz sampling rate.
    public class Biquad_multiChan_tests
    {
        const int SAMPLING_RATE = 500;

        // Peak of the 11th second of the signal run through the sections in turn, as filter() does,
        // so the filters have settled.
        static double settled_amplitude(Func<double, double> signal, params Biquad_multiChan[] sections)
        {
            double peak = 0;
            // 5500 samples are run, but only the last 500 (from n = 5000) count toward the peak,
            // so the start-up transient is ignored.
            for (int n = 0; n < 11 * SAMPLING_RATE; n++)
            {
                double value = signal((double)n / SAMPLING_RATE);
                foreach (Biquad_multiChan section in sections)
                {
                    value = section.process(value, 0);
                }
                if (n >= 10 * SAMPLING_RATE)
                {
                    peak = Math.Max(peak, Math.Abs(value));
                }
            }
            return peak;
        }

        static Func<double, double> sine(double hz)
        {
            return t => Math.Sin(2 * Math.PI * hz * t);
        }

        [Fact]
        public void dc_filter_removes_offset_and_passes_10_hz()
        {
            // 0.5 / 500 = 0.001 gives a 0.5 Hz cut-off. A constant 1000 must fall below 0.01 after
            // ten seconds.
            Assert.True(settled_amplitude(t => 1000, new Biquad_multiChan(8, 1, (0.5 / SAMPLING_RATE), 0.5, 0)) < 0.01);
            Assert.InRange(settled_amplitude(sine(10), new Biquad_multiChan(8, 1, (0.5 / SAMPLING_RATE), 0.5, 0)), 0.98, 1.02);
        }

        [Fact]
        public void notch_50_hz_removes_50_hz_and_passes_10_hz()
        {
            // 50 / 500 = 0.1 puts the notch at 50 Hz. The 10 Hz tone must pass within 2 percent.
            Assert.True(settled_amplitude(sine(50), new Biquad_multiChan(8, 3, (50.0 / SAMPLING_RATE), 4, 0)) < 0.01);
            Assert.InRange(settled_amplitude(sine(10), new Biquad_multiChan(8, 3, (50.0 / SAMPLING_RATE), 4, 0)), 0.98, 1.02);
        }

        // Update() for cut-offs 1 and 50 Hz: three identical sections around the centre.
        static Biquad_multiChan[] bandpass_1_50()
        {
            // A centre of 25.5 Hz and a bandwidth of 49 Hz give Q = 25.5 / 49, about 0.52, and Fc
            // = 25.5 / 500 = 0.051.
            double centre = (1 + 50) / 2.0;
            double bw = 49;
            // Each call builds new sections, so each measurement starts from zero state.
            return new[] {
                new Biquad_multiChan(8, 2, (centre / SAMPLING_RATE), (centre / bw), 0),
                new Biquad_multiChan(8, 2, (centre / SAMPLING_RATE), (centre / bw), 0),
                new Biquad_multiChan(8, 2, (centre / SAMPLING_RATE), (centre / bw), 0)
            };
        }

        [Fact]
        public void bandpass_passes_its_centre_and_stops_200_hz()
        {
            Assert.InRange(settled_amplitude(sine(25.5), bandpass_1_50()), 0.95, 1.02);
            Assert.True(settled_amplitude(sine(200), bandpass_1_50()) < 0.05);
        }

        [Fact]
        public void channels_keep_separate_state()
        {
            Biquad_multiChan shared = new Biquad_multiChan(8, 3, (50.0 / SAMPLING_RATE), 4, 0);
            Biquad_multiChan alone0 = new Biquad_multiChan(8, 3, (50.0 / SAMPLING_RATE), 4, 0);
            Biquad_multiChan alone7 = new Biquad_multiChan(8, 3, (50.0 / SAMPLING_RATE), 4, 0);
            // Channels 0 and 7 are interleaved on one filter. The outputs stay exactly equal to
            // those of the separate filters only if neither channel touches the other's z1 and z2.
            // The 1000 offset on channel 7 would make any leak large.
            for (int n = 0; n < SAMPLING_RATE; n++)
            {
                double t = (double)n / SAMPLING_RATE;
                double a = Math.Sin(2 * Math.PI * 50 * t);
                double b = 1000 + Math.Sin(2 * Math.PI * 10 * t);
                Assert.Equal(alone0.process(a, 0), shared.process(a, 0));
                Assert.Equal(alone7.process(b, 7), shared.process(b, 7));
            }
        }
    }
}

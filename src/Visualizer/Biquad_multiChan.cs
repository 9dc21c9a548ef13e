using System;

namespace Visualizer
{
    /// <summary>
    /// Second-order IIR section (biquad) shared by several channels: one set of coefficients, and
    /// two state values per channel so the channels do not disturb each other.
    /// </summary>
    class Biquad_multiChan
    {
        private double Fc, Q;
        private double a0, a1, a2, b1, b2;
        //per-channel state of the transposed direct form II
        private double[] z1, z2;

        //type is a Filter_types value, Fc the frequency normalised by the sampling rate,
        //peakGainDB only matters for peak and shelf types, which the app does not build
        public Biquad_multiChan(int nch, int type, double Fc, double Q, double peakGainDB)
        {
            this.Fc = Fc;
            this.Q = Q;
            z1 = new double[nch];
            z2 = new double[nch];

            //bilinear transform with prewarping
            double K = Math.Tan(Math.PI * Fc);
            double norm = 1 / (1 + K / Q + K * K);
            switch ((Filter_types)type)
            {
                case Filter_types.bq_type_highpass:
                    a0 = norm;
                    a1 = -2 * a0;
                    a2 = a0;
                    break;
                case Filter_types.bq_type_bandpass:
                    a0 = K / Q * norm;
                    a1 = 0;
                    a2 = -a0;
                    break;
                case Filter_types.bq_type_notch:
                    a0 = (1 + K * K) * norm;
                    a1 = 2 * (K * K - 1) * norm;
                    a2 = a0;
                    break;
                default:
                    throw new NotSupportedException("Biquad type " + type + " is not built by the app");
            }
            b1 = 2 * (K * K - 1) * norm;
            b2 = (1 - K / Q + K * K) * norm;
        }

        //one sample of channel ch
        public double process(double in_value, int ch)
        {
            double out_value = in_value * a0 + z1[ch];
            z1[ch] = in_value * a1 + z2[ch] - b1 * out_value;
            z2[ch] = in_value * a2 - b2 * out_value;
            return out_value;
        }

        public double getFc()
        {
            return Fc;
        }

        public double getQ()
        {
            return Q;
        }
    }
}

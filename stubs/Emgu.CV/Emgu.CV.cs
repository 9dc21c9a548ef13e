// Stand-in for Emgu.CV, the OpenCV wrapper, which no registry here serves. It holds only what the
// Visualizer calls: an 8-bit pixel buffer, one-pixel lines drawn into it, its copy as a
// System.Drawing.Bitmap, and a direct forward DFT.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Cv8U = 0 }

    public enum DxtType { Forward = 0 }
}

namespace Emgu.CV.Structure
{
    //a colour's channel values, in the order of the image's channels
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1, double v2)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = 0;
        }
    }

    public struct Bgr
    {
        public double Blue, Green, Red;

        public Bgr(double blue, double green, double red)
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        public MCvScalar MCvScalar { get { return new MCvScalar(Blue, Green, Red); } }
    }
}

namespace Emgu.CV
{
    //8-bit pixels row after row, channels interleaved in the order the colours give them
    public class Mat
    {
        internal readonly int rows, cols, channels;
        internal readonly byte[] data;

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            this.rows = rows;
            this.cols = cols;
            this.channels = channels;
            data = new byte[rows * cols * channels];
        }

        internal byte[] pixel(MCvScalar colour)
        {
            double[] v = { colour.V0, colour.V1, colour.V2, colour.V3 };
            byte[] p = new byte[channels];
            for (int c = 0; c < channels; c++)
            {
                p[c] = (byte)Math.Max(0, Math.Min(255, Math.Round(v[c])));
            }
            return p;
        }

        public void SetTo(MCvScalar value)
        {
            byte[] p = pixel(value);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = p[i % channels];
            }
        }

        //a new 24-bit copy of the (3-channel) pixels: the bitmap keeps B, G, R in memory too
        public Bitmap Bitmap
        {
            get
            {
                Bitmap bmp = new Bitmap(cols, rows, PixelFormat.Format24bppRgb);
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, cols, rows), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < rows; y++)
                {
                    Marshal.Copy(data, y * cols * 3, bd.Scan0 + y * bd.Stride, cols * 3);
                }
                bmp.UnlockBits(bd);
                return bmp;
            }
        }
    }

    public class Matrix<TDepth>
    {
        public TDepth[,] Data { get; private set; }

        public Matrix(int rows, int cols)
        {
            Data = new TDepth[rows, cols];
        }
    }

    public static class CvInvoke
    {
        //one-pixel line (the app only draws thickness 1), clipped to the image before it is walked
        public static void Line(Mat img, Point pt1, Point pt2, MCvScalar color, int thickness)
        {
            draw_line(img, pt1, pt2, img.pixel(color));
        }

        public static void Polylines(Mat img, Point[] pts, bool isClosed, MCvScalar color, int thickness)
        {
            byte[] p = img.pixel(color);
            for (int i = 1; i < pts.Length; i++)
            {
                draw_line(img, pts[i - 1], pts[i], p);
            }
            if (isClosed && pts.Length > 1)
            {
                draw_line(img, pts[pts.Length - 1], pts[0], p);
            }
        }

        //p is the colour as the image's channel bytes
        static void draw_line(Mat img, Point pt1, Point pt2, byte[] p)
        {
            double x0 = pt1.X, y0 = pt1.Y, x1 = pt2.X, y1 = pt2.Y;
            if (!clip(ref x0, ref y0, ref x1, ref y1, img.cols - 1, img.rows - 1))
            {
                return;
            }
            int steps = (int)Math.Ceiling(Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)));
            for (int i = 0; i <= steps; i++)
            {
                double t = steps == 0 ? 0 : (double)i / steps;
                int x = (int)Math.Round(x0 + t * (x1 - x0));
                int y = (int)Math.Round(y0 + t * (y1 - y0));
                Buffer.BlockCopy(p, 0, img.data, (y * img.cols + x) * img.channels, img.channels);
            }
        }

        //Liang-Barsky: cuts the segment to 0..xmax, 0..ymax, false when no part of it is inside
        static bool clip(ref double x0, ref double y0, ref double x1, ref double y1, int xmax, int ymax)
        {
            double dx = x1 - x0, dy = y1 - y0, t0 = 0, t1 = 1;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { x0, xmax - x0, y0, ymax - y0 };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0) return false;
                }
                else if (p[i] < 0)
                {
                    t0 = Math.Max(t0, q[i] / p[i]);
                }
                else
                {
                    t1 = Math.Min(t1, q[i] / p[i]);
                }
            }
            if (t0 > t1) return false;
            x1 = x0 + t1 * dx;
            y1 = y0 + t1 * dy;
            x0 += t0 * dx;
            y0 += t0 * dy;
            return true;
        }

        //forward DFT X[k] = sum of x[n]·e^(-2πi·kn/N) over rows holding complex samples (column 0
        //real, column 1 imaginary); src and dst may be the same matrix
        public static void Dft(Matrix<double> src, Matrix<double> dst, DxtType flags, int nonzeroRows)
        {
            int n = src.Data.GetLength(0);
            double[] cos = new double[n], sin = new double[n], re = new double[n], im = new double[n];
            for (int k = 0; k < n; k++)
            {
                cos[k] = Math.Cos(2 * Math.PI * k / n);
                sin[k] = Math.Sin(2 * Math.PI * k / n);
            }
            for (int k = 0; k < n; k++)
            {
                //w is k·j mod N, the twiddle factor's index
                for (int j = 0, w = 0; j < n; j++, w = (w + k) % n)
                {
                    double x = src.Data[j, 0], y = src.Data[j, 1];
                    re[k] += x * cos[w] + y * sin[w];
                    im[k] += y * cos[w] - x * sin[w];
                }
            }
            for (int k = 0; k < n; k++)
            {
                dst.Data[k, 0] = re[k];
                dst.Data[k, 1] = im[k];
            }
        }
    }
}

// Stand-in for the lab streaming layer's C# binding (namespace LSL), whose native library can't
// be had here. A stream's description is kept as XML and the outlet buffers what is pushed;
// nothing goes on the network.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LSL
{
    public enum channel_format_t
    {
        cf_double64 = 2
    }

    public class StreamInfo
    {
        internal readonly int channel_count;
        internal readonly double nominal_srate;
        readonly XElement xml;

        public StreamInfo(string name, string type, int channel_count, double nominal_srate, channel_format_t channel_format, string source_id)
        {
            this.channel_count = channel_count;
            this.nominal_srate = nominal_srate;
            xml = new XElement("info",
                new XElement("name", name),
                new XElement("type", type),
                new XElement("channel_count", channel_count),
                new XElement("nominal_srate", nominal_srate),
                new XElement("channel_format", channel_format),
                new XElement("source_id", source_id),
                new XElement("desc"));
        }

        public XMLElement desc()
        {
            return new XMLElement(xml.Element("desc"));
        }
    }

    public class XMLElement
    {
        readonly XElement element;

        internal XMLElement(XElement element)
        {
            this.element = element;
        }

        public XMLElement append_child(string name)
        {
            XElement child = new XElement(name);
            element.Add(child);
            return new XMLElement(child);
        }

        public XMLElement append_child_value(string name, string value)
        {
            element.Add(new XElement(name, value));
            return this;
        }
    }

    public class StreamOutlet
    {
        readonly StreamInfo info;
        readonly Queue<float[]> samples = new Queue<float[]>();
        readonly int max_samples;

        //max_buffered is in seconds of the nominal rate
        public StreamOutlet(StreamInfo info, int chunk_size, int max_buffered)
        {
            this.info = info;
            // Unlike the real outlet, this stub ignores chunk_size and never sends anything;
            // samples only queue. liblsl reads max_buffered as hundreds of samples when the rate
            // is irregular, but here a zero rate gives a limit of 0, so push_sample keeps nothing.
            max_samples = (int)(max_buffered * info.nominal_srate);
        }

        public void push_sample(float[] data)
        {
            if (data.Length != info.channel_count)
            {
                throw new ArgumentException("A sample must have " + info.channel_count + " channels, not " + data.Length);
            }
            samples.Enqueue((float[])data.Clone());
            while (samples.Count > max_samples)
            {
                samples.Dequeue();
            }
        }
    }
}

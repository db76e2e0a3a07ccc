// Stand-in for the Velletra.Base library (Velletra.Base.Net): binary serialization over a stream.
using System.IO;

namespace Velletra.Base.Net
{
    public interface IBinaryWriter
    {
        void Write(string value);
    }

    public interface IBinaryReader
    {
        string ReadString();
    }

    public interface IBinaryStreamSerializable
    {
        void Write(IBinaryWriter writer);

        void Read(IBinaryReader reader);
    }

    public class StreamBinaryWriter : IBinaryWriter
    {
        private readonly BinaryWriter writer;

        public StreamBinaryWriter(Stream stream)
        {
            writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        }

        public void Write(string value)
        {
            writer.Write(value);
            writer.Flush();
        }
    }

    public class StreamBinaryReader : IBinaryReader
    {
        private readonly BinaryReader reader;

        public StreamBinaryReader(Stream stream)
        {
            reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
        }

        public string ReadString()
        {
            return reader.ReadString();
        }
    }
}

// Stand-in for the 3D engine (draberen.clr.engine): Stream, an in-memory binary stream. Not the real engine.
// Reads return what earlier writes put in, in the same order.
using System.IO;

namespace DrabeRen
{
    public partial class Stream
    {
        readonly MemoryStream data = new MemoryStream();
        readonly BinaryWriter w;
        readonly BinaryReader r;
        long read_pos;

        public Stream() { w = new BinaryWriter(data); r = new BinaryReader(data); }

        // Writes append at the end; reads go on from where the last read stopped.
        void put(System.Action write) { data.Seek(0, SeekOrigin.End); write(); w.Flush(); }
        T get<T>(System.Func<T> read) { data.Position = read_pos; T v = read(); read_pos = data.Position; return v; }

        public void writeInt(int v) => put(() => w.Write(v));
        public int readInt() => get(r.ReadInt32);
        public void writeInt2(int v) => put(() => w.Write(v));
        public int readInt2() => get(r.ReadInt32);
        public void writeChar(sbyte v) => put(() => w.Write(v));
        public sbyte readChar() => get(r.ReadSByte);
        public void writeUChar(byte v) => put(() => w.Write(v));
        public byte readUChar() => get(r.ReadByte);
        public void writeString2(string v) => put(() => w.Write(v ?? ""));
        public string readString2() => get(r.ReadString);
    }
}

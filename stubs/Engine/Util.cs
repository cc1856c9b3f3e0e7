// Stand-in for the 3D engine (draberen.clr.engine): File, Log and Timer. Not the real engine.
using System;
using System.Diagnostics;
using System.IO;

namespace DrabeRen
{
    public partial class File
    {
        FileStream stream;

        // Opens for reading, the one mode ("rb") the callers use; 1 when it opens.
        public int open(string name, string mode)
        {
            try { stream = new FileStream(name, FileMode.Open, FileAccess.Read); return 1; }
            catch (Exception) { return 0; }
        }

        public void close() { stream.Dispose(); }
    }

    public static partial class Log
    {
        static string text(string format, object[] args) => args == null || args.Length == 0 ? format : string.Format(format, args);
        public static void message(string format, params object[] args) => System.Console.Out.Write(text(format, args));
        public static void warning(string format, params object[] args) => System.Console.Out.Write("Warning: " + text(format, args));
        public static void error(string format, params object[] args) => System.Console.Error.Write("Error: " + text(format, args));
    }

    public static partial class Timer
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly object gate = new object();
        static long last = -1;
        // Microseconds since the program started, never the same twice: no frame takes no time.
        public static long getTime() { lock (gate) return last = Math.Max(last + 1, clock.Elapsed.Ticks / 10); }
        public static void usleep(int microseconds) => System.Threading.Thread.Sleep(Math.Max(1, microseconds / 1000));
    }
}

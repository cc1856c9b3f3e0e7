// Stand-in for the 3D engine (draberen.clr.engine): File, Log and Timer. Not the real engine.
using System;
using System.Diagnostics;
using System.IO;

namespace DrabeRen
{
    public partial class File
    {
        FileStream stream;

        // Mode as in C: "r"/"rb" read, "w"/"wb" write (truncate), "a"/"ab" append. 1 when it opens.
        public int open(string name, string mode)
        {
            close();
            try
            {
                FileMode fm = mode.StartsWith("w") ? FileMode.Create : mode.StartsWith("a") ? FileMode.Append : FileMode.Open;
                FileAccess fa = mode.StartsWith("r") && !mode.Contains("+") ? FileAccess.Read : mode.StartsWith("a") ? FileAccess.Write : FileAccess.ReadWrite;
                stream = new FileStream(name, fm, fa);
                return 1;
            }
            catch (Exception) { return 0; }
        }

        public int close()
        {
            if (stream == null) return 0;
            stream.Dispose();
            stream = null;
            return 1;
        }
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
        // Microseconds since the program started.
        public static long getTime() => clock.Elapsed.Ticks / 10;
        public static void usleep(int microseconds) => System.Threading.Thread.Sleep(Math.Max(1, microseconds / 1000));
    }
}

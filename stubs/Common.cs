// Stand-in for the shared zenmerio.rdr.common library: a file logger, the JSON settings, the
// elkcollect hand-off (written to a file in the working folder) and the extensions rdrjob calls.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace zenmerio.rdr.common
{
    public class RDRException : Exception
    {
        public RDRException(string message) : base(message) { }
    }

    public static class Logger
    {
        private static readonly object _lock = new object();
        private static StreamWriter _writer;
        private static bool _alsoConsole;

        /// <summary>The log file, once Init has run.</summary>
        public static string FilePath { get; private set; }

        public static void Init(string path, bool alsoConsole)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            lock (_lock)
            {
                FilePath = path;
                _alsoConsole = alsoConsole;
                _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
        }

        public static void Information(string message) { Write("INFO", message); }

        public static void Error(string message) { Write("ERROR", message); }

        public static void Error(Exception exception) { Write("ERROR", exception.ToString()); }

        private static void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
            lock (_lock)
            {
                _writer?.WriteLine(line);
                if (_alsoConsole) Console.WriteLine(line);
            }
        }
    }

    public static class Helper
    {
        /// <summary>Enums are written by name.</summary>
        public static JsonSerializerSettings GetJsonSerializerSettings
        {
            get { return new JsonSerializerSettings { Converters = { new StringEnumConverter() } }; }
        }

        /// <summary>Hands data to elkcollect: here, the file itself in the working folder.</summary>
        public static void Run_Elkcollect(string file, string data, string prefix)
        {
            File.WriteAllText(file, data);
            Logger.Information(string.Format("elkcollect {0}: {1}", prefix, Path.GetFullPath(file)));
        }
    }

    public static class Extensions
    {
        public static string FromBase64(this string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        public static long ToUnixTime(this DateTime value)
        {
            return (long)(value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}

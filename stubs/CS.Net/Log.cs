// Stand-in for the maker's CS.Net helper library (the real one can't be had): the process-wide
// log that the deployment code writes to. Each line goes to the sink given to Initialize, with
// the prefix in front; before Initialize it goes to the console.
namespace System
{
    /// <summary>Log levels, with the values of the WiX bootstrapper engine's.</summary>
    public enum LogLevel
    {
        None = 0,
        Standard = 1,
        Verbose = 2,
        Debug = 3,
        Error = 4,
    }

    public static class Log
    {
        private static Action<string, LogLevel> _Sink = (line, level) => Console.WriteLine(line);
        private static string _Prefix = String.Empty;

        public static void Initialize(Action<string> sink, string prefix)
        {
            Initialize(sink == null ? (Action<string, LogLevel>)null : (line, level) => sink(line), prefix, false);
        }

        /// <summary>A sink that is told each line's level; with alsoToConsole, lines go to the console too.</summary>
        public static void Initialize(Action<string, LogLevel> sink, string prefix, bool alsoToConsole)
        {
            sink = sink ?? ((line, level) => Console.WriteLine(line));
            _Sink = alsoToConsole ? (line, level) => { Console.WriteLine(line); sink(line, level); } : sink;
            _Prefix = prefix ?? String.Empty;
        }

        public static void WriteLine(string message)
        {
            _Sink(_Prefix + message, LogLevel.Standard);
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(String.Format(format, args));
        }

        public static void WriteException(Exception exception)
        {
            _Sink(_Prefix + "Exception: " + exception, LogLevel.Error);
        }

        public static void WriteException(string message)
        {
            _Sink(_Prefix + "Error: " + message, LogLevel.Error);
        }

        public static void WriteException(string format, params object[] args)
        {
            WriteException(String.Format(format, args));
        }

        public static void WriteException(string message, Exception exception)
        {
            WriteException(message);
            WriteException(exception);
        }
    }
}

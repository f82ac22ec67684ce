// Stand-in for the maker's CS.Net helper library (the real one can't be had): the process-wide
// log that the deployment code writes to. Each line goes to the sink given to Initialize, with
// the prefix in front; before Initialize it goes to the console.
namespace System
{
    public static class Log
    {
        private static Action<string> _Sink = Console.WriteLine;
        private static string _Prefix = String.Empty;

        public static void Initialize(Action<string> sink, string prefix)
        {
            _Sink = sink ?? Console.WriteLine;
            _Prefix = prefix ?? String.Empty;
        }

        public static void WriteLine(string message)
        {
            _Sink(_Prefix + message);
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(String.Format(format, args));
        }

        public static void WriteException(Exception exception)
        {
            WriteLine("Exception: " + exception);
        }

        public static void WriteException(string message)
        {
            WriteLine("Error: " + message);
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

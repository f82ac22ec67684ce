// Stand-in for the maker's CS.Net helper library (the real one can't be had): helpers for
// strings, GUIDs and enums that the deployment code calls.
namespace System
{
    public static class _String
    {
        public static bool IsBlank(this string value)
        {
            return String.IsNullOrWhiteSpace(value);
        }

        public static bool IsNullOrWhiteSpace(string value)
        {
            return String.IsNullOrWhiteSpace(value);
        }

        /// <summary>The value in double quotes, as a WMI query takes a string.</summary>
        public static string WithQuotes(string value)
        {
            return "\"" + value + "\"";
        }
    }

    public static class HResult
    {
        public static bool Succeeded(int hresult)
        {
            return hresult >= 0;
        }
    }

    public static class Win32Error
    {
        /// <summary>ERROR_SUCCESS_REBOOT_INITIATED</summary>
        public const int RebootInitiated = 1641;

        /// <summary>WinINet's error codes: INTERNET_ERROR_BASE (12000) + 1 to + 175.</summary>
        public static bool IsHttpError(int error)
        {
            return error > 12000 && error <= 12175;
        }

        /// <summary>The system's text for a Win32 error code, or null when it has none.</summary>
        public static string ToWin32ErrorMessage(this int error)
        {
            var message = new ComponentModel.Win32Exception(error).Message;
            return String.IsNullOrWhiteSpace(message) || message.StartsWith("Unknown error") ? null : message;
        }
    }

    /// <summary>A new, empty folder under the temp folder, deleted with everything in it on Dispose.</summary>
    public class TempFolder : IO.Folder, IDisposable
    {
        private TempFolder(string path) : base(path)
        {
            IO.Directory.CreateDirectory(FullName);
        }

        public static TempFolder Create()
        {
            return new TempFolder(IO.Path.Combine(IO.Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        }

        public void Dispose()
        {
            try
            {
                IO.Directory.Delete(FullName, true);
            }
            catch (Exception exception)
            {
                Log.WriteException(exception);
            }
        }
    }

    public static class _Guid
    {
        public static Guid Parse(string value)
        {
            return Guid.Parse(value.Trim());
        }
    }

    public static class _Enum
    {
        public static bool TryParse<T>(string value, bool ignoreCase, out T result) where T : struct
        {
            return Enum.TryParse(value, ignoreCase, out result);
        }

        /// <summary>The enum's value as an unsigned 64-bit number, whatever its underlying type.</summary>
        public static ulong Normalize(Enum value)
        {
            return Convert.ToUInt64(value);
        }
    }

    /// <summary>Releases managed resources once, through FreeManagedResources.</summary>
    public abstract class Disposable : IDisposable
    {
        private bool _Disposed;

        public void Dispose()
        {
            if (!_Disposed)
            {
                _Disposed = true;
                FreeManagedResources();
            }
            GC.SuppressFinalize(this);
        }

        protected virtual void FreeManagedResources() { }
    }
}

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

/*
 * Opens a registry hive's root key in a chosen 32-bit or 64-bit registry view and returns it as a
 * managed RegistryKey. OpenBaseKey calls RegOpenKeyEx with read-only rights plus a WOW64 view
 * flag. It then wraps the returned native handle by reflection, trying whichever non-public
 * constructors or factory method RegistryKey and SafeRegistryHandle offer on the running
 * framework. On a nonzero status it logs the code and returns null.
 */
using Microsoft.Win32;
using System;
using System.Reflection;

namespace Intel.Deployment.Bootstrapper {
    public static class RegistryAccess
    {
        /// <summary>
        /// Selects the WOW64 view flag: X64 gives KEY_WOW64_64KEY and X86 gives KEY_WOW64_32KEY.
        /// </summary>
        public enum RegistryHiveView
        {
            X86,
            X64,
        }
        /// <summary>
        /// Access rights passed as samDesired. OpenBaseKey uses only query, enumerate and one WOW64
        /// flag: X64 gives 0x1 | 0x8 | 0x100 = 0x109, and X86 gives 0x209.
        /// </summary>
        [Flags]
        private enum RegistryAccessMask
        {
            KEY_QUERY_VALUE = 1,
            KEY_SET_VALUE = 2,
            KEY_CREATE_SUB_KEY = 4,
            KEY_ENUMERATE_SUB_KEYS = 8,
            KEY_NOTIFY = 0x10,
            KEY_CREATE_LINK = 0x20,
            KEY_WOW64_32KEY = 0x200,
            KEY_WOW64_64KEY = 0x100,
            KEY_WRITE = 0x20006,
            KEY_READ = 0x20019,
            KEY_EXECUTE = 0x20019,
            KEY_ALL_ACCESS = 0xF003F,
        }

        /// <summary>
        /// Maps each RegistryHive to the predefined root handle used as hKey; a value outside this
        /// map makes the indexer in OpenBaseKey throw KeyNotFoundException.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<RegistryHive, UIntPtr> _hiveKeys =
            new System.Collections.Generic.Dictionary<RegistryHive, UIntPtr>
            {
                { RegistryHive.ClassesRoot, new UIntPtr(0x80000000u) },
                { RegistryHive.CurrentConfig, new UIntPtr(0x80000005u) },
                { RegistryHive.CurrentUser, new UIntPtr(0x80000001u) },
                { RegistryHive.DynData, new UIntPtr(0x80000006u) },
                { RegistryHive.LocalMachine, new UIntPtr(0x80000002u) },
                { RegistryHive.PerformanceData, new UIntPtr(0x80000004u) },
                { RegistryHive.Users, new UIntPtr(0x80000003u) },
            };

        #region P/Invoke Signatures
        /// <summary>
        /// Returns 0 on success or a Win32 error code; on success hkResult holds a new handle that
        /// the caller must close, which here passes to the RegistryKey.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern int RegOpenKeyEx(
            UIntPtr hKey,               // handle to open key 
            string lpSubKey,            // subkey name
            uint ulOptions,             // reserved 
            uint samDesired,            // desired security access
            out IntPtr hkResult);       // returned handle to open key 
        #endregion

        public static RegistryKey OpenBaseKey(RegistryHive registryHive, RegistryHiveView registryType)
        {
            UIntPtr hiveKeyOpen = _hiveKeys[registryHive];
            RegistryAccessMask wow64AccessType = (registryType == RegistryHiveView.X64) ? RegistryAccessMask.KEY_WOW64_64KEY : RegistryAccessMask.KEY_WOW64_32KEY;
            RegistryAccessMask desiredSamFlags = RegistryAccessMask.KEY_QUERY_VALUE | RegistryAccessMask.KEY_ENUMERATE_SUB_KEYS | wow64AccessType;

            IntPtr regKeyHandle = IntPtr.Zero;
            // An empty subkey opens the hive root itself; the key has only query and enumerate
            // rights, so writes through it fail.
            int status = RegOpenKeyEx(hiveKeyOpen, string.Empty, 0, (uint)desiredSamFlags, out regKeyHandle);
            if (status == 0)
            {
                //.NET Framework 4.0 Had a bug in RegistryKey class constructor: http://stackoverflow.com/questions/2628685/using-reflection-to-create-object-that-has-non-public-constructor
                //We know what we are doing:-
                Type safeRegHandleType = typeof(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
                //.NET 4.0
                ConstructorInfo safeRegHandlecon = safeRegHandleType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(IntPtr), typeof(bool) }, null);
                if (safeRegHandlecon == null)  //.NET 3.5 & .NET 4.5
                {
                    safeRegHandlecon = safeRegHandleType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(IntPtr), typeof(bool) }, null);
                }

                // The wrapper is created with ownsHandle true, so it would close regKeyHandle when
                // released.
                object safeRegKey = safeRegHandlecon.Invoke(new object[] { regKeyHandle, true });
                ConstructorInfo safeHandleConstructor = typeof(RegistryKey).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { safeRegHandleType, typeof(bool) }, null);
                ConstructorInfo rawHandleConstructor = typeof(RegistryKey).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(IntPtr), typeof(bool), typeof(bool), typeof(bool), typeof(bool) }, null);

                object regKey;

                // Constructors are tried in order: raw handle, then safe handle, then static
                // FromHandle. The last raw-handle argument is true only when the hive is
                // PerformanceData.
                if (rawHandleConstructor != null)
                {
                    // .NET 4.5 and .NET 4.0
                    regKey = rawHandleConstructor.Invoke(new object[] { regKeyHandle, true, false, false, hiveKeyOpen == _hiveKeys[RegistryHive.PerformanceData] });
                    // The key owns the raw handle here, so the unused wrapper must not close it.
                    ((System.Runtime.InteropServices.SafeHandle)safeRegKey).SetHandleAsInvalid();
                }
                else if (safeHandleConstructor != null)
                {
                    // .NET 3.5
                    regKey = safeHandleConstructor.Invoke(new object[] { safeRegKey, true });
                }
                else
                {
                    // Windows x64 fix split the KeyCreation.
                    regKey = typeof(RegistryKey).GetMethod("FromHandle", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { safeRegHandleType }, null).Invoke(null, new object[] { safeRegKey });
                }
                // Sets the private keyName field to empty where it exists, so the key's Name is an
                // empty string; when the field is absent this step is skipped.
                var keyName = typeof(RegistryKey).GetField("keyName", BindingFlags.Instance | BindingFlags.NonPublic);
                if (keyName != null)
                    keyName.SetValue(regKey, string.Empty);

                return (RegistryKey)regKey;
            }
            else
            {
                // Failure returns null rather than throwing, so callers must check the result.
                Log.WriteLine(string.Format("Failed to open base registry key: {0}", status));
            }

            return null;
        }
    }
}

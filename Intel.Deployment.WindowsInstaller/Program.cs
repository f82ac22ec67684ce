/*
 * Collects helpers for reading and configuring Windows Installer data. Two classes pack setup
 * options into the strings stored in table records: a hex bitmask for driver installs, and a
 * '|'-separated triple of a mode and INF section names. MsiDatabaseQueryContext wraps either an
 * open Database or a Session. For a session it chooses the database or the custom action data by
 * the execution sequence. It can also find an installed product's .msi through the registry
 * Uninstall key and its InstallSource folder. The MsiProperties extensions read properties and
 * column values through SQL views, derive temp folders from the product code, check handle state
 * and normalize paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Intel.Tools.DeviceManager;
using Microsoft.Win32;

namespace Intel.Deployment.WindowsInstaller
{
    /// <summary>
    /// Splits one 64-bit mask into fields: bit 0 is PreferDifx, bits 4 to 11 hold SetupDiFlags,
    /// bits 12 to 19 hold DifxFlags, and the next three nibbles hold the install, hardware-match
    /// and virtual-device behaviors.
    /// </summary>
    public class DeviceDriverSetupBehavior
    {
        const UInt64 DefaultBitmask = 0x14020;
        public DeviceDriverSetupBehavior() : this(DefaultBitmask) { }
        /// <summary>
        /// Parses the hex text written by ToRecordField. Text that is not valid hex throws.
        /// </summary>
        public DeviceDriverSetupBehavior(String recordField) : this(Convert.ToUInt64(recordField, 16)) { }
        /// <summary>
        /// For 0x21000031 the fields are: PreferDifx true, SetupDiFlags 0x3, DifxFlags 0, Install
        /// Always, HardwareMatch RequiredOnFirstInstall and VirtualDevice Remove. Bits 1 to 3 are
        /// never read, so they are lost on a round trip.
        /// </summary>
        public DeviceDriverSetupBehavior(UInt64 bitmask)
        {
            PreferDifx = (0x00000001 == (bitmask & 0x00000001));
            SetupDiFlags = (DiInstallDriverFlags)((bitmask & 0x00000FF0) >> 4);
            DifxFlags = (DriverPackageInstallFlags)((bitmask & 0x000FF000) >> 12);
            Install = (InstallBehavior)(bitmask & 0x00F00000);
            HardwareMatch = (HardwareMatchBehavior)(bitmask & 0x0F000000);
            VirtualDevice = (VirtualDeviceBehavior)(bitmask & 0xF0000000);
        }
        /// <summary>
        /// Each of these enums sits unshifted in its own nibble of the mask, so the constructor
        /// only masks it and ToBitmask can OR it straight back.
        /// </summary>
        [Flags]
        public enum InstallBehavior : UInt64
        {
            Always = 0x00000000,
            OnlyIfHardwareMatches = 0x00100000,
            PreinstallOnly = 0x00200000
        }
        [Flags]
        public enum HardwareMatchBehavior : UInt64
        {
            Ignore = 0x00000000,
            RequiredOnFirstInstall = 0x01000000,
            Required = 0x02000000
        }
        [Flags]
        public enum VirtualDeviceBehavior : UInt64
        {
            None = 0x00000000,
            Create = 0x10000000,
            Remove = 0x20000000,
            CreateAndRemove = 0x30000000
        }
        public Boolean PreferDifx { get; set; }
        public DiInstallDriverFlags SetupDiFlags { get; set; }
        public DriverPackageInstallFlags DifxFlags { get; set; }
        public InstallBehavior Install { get; set; }
        public HardwareMatchBehavior HardwareMatch { get; set; }
        public VirtualDeviceBehavior VirtualDevice { get; set; }

        /// <summary>
        /// Write-only switch that sets or clears the Force flag in both flag sets together. All
        /// other flags are left as they are.
        /// </summary>
        public Boolean Force
        {
            set
            {
                if (value)
                {
                    SetupDiFlags |= DiInstallDriverFlags.Force;
                    DifxFlags |= DriverPackageInstallFlags.Force;
                }
                else
                {
                    SetupDiFlags &= ~DiInstallDriverFlags.Force;
                    DifxFlags &= ~DriverPackageInstallFlags.Force;
                }
            }
        }

        public String ToRecordField()
        {
            return ToBitmask().ToString("X");
        }
        /// <summary>
        /// Reverses the constructor's layout: PreferDifx becomes 1 or 0, and the two flag sets are
        /// shifted back to bits 4 and 12. ToRecordField prints the result as uppercase hex without
        /// a prefix.
        /// </summary>
        public UInt64 ToBitmask()
        {
            return
                Convert.ToUInt64(PreferDifx) |
                ((UInt64)SetupDiFlags) << 4 |
                ((UInt64)DifxFlags << 12) |
                (UInt64)Install |
                (UInt64)HardwareMatch |
                (UInt64)VirtualDevice;
        }
    }
    /// <summary>
    /// Stores the mode and INF section names as "mode|install|uninstall". The parameterless
    /// constructor fills in the defaults: 128, DefaultInstall and DefaultUninstall.
    /// </summary>
    public class InfSectionSetupBehavior
    {
        public const Int32 DefaultMode = 128;
        public const String DefaultInstallSection = "DefaultInstall";
        public const String DefaultUninstallSection = "DefaultUninstall";
        public InfSectionSetupBehavior()
        {
            Mode = DefaultMode;
            InstallSection = DefaultInstallSection;
            UninstallSection = DefaultUninstallSection;
        }
        /// <summary>
        /// Only the fields present are read. "" gives Mode 128 because it fails to parse, and
        /// "5|Inst" sets Mode 5 and InstallSection. Sections that are not given stay null, and a
        /// null record leaves Mode at 0.
        /// </summary>
        public InfSectionSetupBehavior(String recordField)
        {
            var fields = recordField?.Split('|') ?? new String[0];
            if (fields.Length > 0)
            {
                if (Int32.TryParse(fields[0], out int mode))
                {
                    Mode = mode;
                }
                else
                {
                    Mode = DefaultMode;
                }
            }
            if (fields.Length > 1)
            {
                InstallSection = fields[1];
            }
            if (fields.Length > 2)
            {
                UninstallSection = fields[2];
            }
        }
        public Int32 Mode { get; set; }
        public String InstallSection { get; set; }
        public String UninstallSection { get; set; }
        public String ToRecordField()
        {
            // Trailing empty fields are trimmed away. Mode 128 with InstallSection "A" and no
            // UninstallSection gives "128|A", while an empty middle field is kept, as in "128||B".
            return String.Format("{0}|{1}|{2}", Mode, InstallSection ?? String.Empty, UninstallSection ?? String.Empty).TrimEnd('|');
        }
    }
    /// <summary>
    /// Marks a property or field with the table column it maps to and an optional validation
    /// predicate. Both are only stored here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    sealed class MsiDatabaseColumnAttribute : Attribute
    {
        readonly String _ColumnName;
        readonly Predicate<Object> _ValidationMethod;

        public MsiDatabaseColumnAttribute() { }
        public MsiDatabaseColumnAttribute(String columnName)
        {
            _ColumnName = columnName;
        }
        public MsiDatabaseColumnAttribute(Predicate<Object> validationMethod)
        {
            _ValidationMethod = validationMethod;
        }
        public MsiDatabaseColumnAttribute(String columnName, Predicate<Object> validationMethod)
        {
            _ColumnName = columnName;
            _ValidationMethod = validationMethod;
        }

        public String ColumnName { get { return _ColumnName; } }
        public Predicate<Object> ValidationMethod { get { return _ValidationMethod; } }
    }
    public class NetworkConfigurationSetupBehavior
    {
        public NetworkConfigurationSetupBehavior() { }
        public NetworkConfigurationSetupBehavior(String recordField) { }
    }
    /// <summary>
    /// Holds the handle that database queries run against. With a Database, queries can go straight
    /// to the database. With a Session, Database is set only for an immediate action; otherwise
    /// CustomActionData is set instead.
    /// </summary>
    public class MsiDatabaseQueryContext
    {
        InstallerHandle _InstallerHandle;
        public MsiDatabaseQueryContext(Database database)
        {
            InstallerHandle = database;
            CustomActionData = null;
            Database = database;
            Session = null;
        }
        public MsiDatabaseQueryContext(Session session)
        {
            InstallerHandle = session;
            CustomActionData = null;
            Database = null;
            Session = session;
            // Only an immediate sequence gets the session's database. Other sequences get the data
            // passed to the custom action.
            if (CustomActionProperties.GetSequence(CustomActionProperties.GetExecutionContext(Session)) == ExecutionContext.Immediate)
            {
                Database = Session.Database;
            }
            else
            {
                CustomActionData = Session.CustomActionData;
            }
        }
        /// <summary>
        /// A null handle is rejected by the InstallerHandle setter before the type checks. Any
        /// handle that is neither a Database nor a Session throws.
        /// </summary>
        public MsiDatabaseQueryContext(InstallerHandle installerHandle)
        {
            InstallerHandle = installerHandle;
            CustomActionData = null;
            Database = null;
            Session = null;
            if (installerHandle is Database)
            {
                Database = installerHandle as Database;
            }
            else if (installerHandle is Session)
            {
                Session = installerHandle as Session;
                if (CustomActionProperties.GetSequence(CustomActionProperties.GetExecutionContext(Session)) == ExecutionContext.Immediate)
                {
                    Database = Session.Database;
                }
                else
                {
                    CustomActionData = Session.CustomActionData;
                }
            }
            else
            {
                throw new ArgumentException("The installer object is not a supported type: " + installerHandle.GetType(), "installerHandle");
            }
        }

        public Database Database { get; private set; }
        public Session Session { get; private set; }
        public CustomActionData CustomActionData { get; private set; }

        public InstallerHandle InstallerHandle
        {
            get { return _InstallerHandle; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Installer handle cannot be null.");
                }
                _InstallerHandle = value;
            }
        }

        /// <summary>
        /// IsAvailable reports the handle state as a bool, while CheckAvailability throws, with a
        /// message naming the handle's type.
        /// </summary>
        public Boolean IsAvailable { get { return InstallerHandle.IsAvailable(); } }

        public void CheckAvailability()
        {
            InstallerHandle.CheckAvailability((InstallerHandle?.GetType()?.Name ?? "null") + " context handle");
        }

        const String UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Returns null for text that is not a GUID or is the empty GUID. It first tries the
        /// Uninstall subkey named by the code. It then scans every Uninstall subkey's InstallSource
        /// folder for an .msi with a matching ProductCode, and returns the first match.
        /// </summary>
        internal static MsiDatabaseQueryContext FromProductCode(String productCode)
        {
            if (!Guid.TryParse(productCode, out Guid productGuid) || productGuid == Guid.Empty)
            {
                return null;
            }
            var context = FromProductCodeExact(productCode);
            if (context != null)
            {
                return context;
            }
            using (var uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
            {
                if (uninstallKey == null)
                {
                    return null;
                }
                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    String installSource;
                    using (var uninstallSubKey = uninstallKey.OpenSubKey(subKeyName))
                    {
                        if (uninstallSubKey == null)
                        {
                            continue;
                        }
                        // Subkeys without a string InstallSource value are skipped. The subkey is
                        // closed before its folder is searched.
                        if ((installSource = uninstallSubKey.GetValue("InstallSource", null) as String) == null)
                        {
                            continue;
                        }
                    }
                    if ((context = FromDirectory(installSource, productGuid)) != null)
                    {
                        return context;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// The product code text is used as the subkey name as given, so it must be written the
        /// same way the key is named. Only the GUID parse check normalizes it.
        /// </summary>
        internal static MsiDatabaseQueryContext FromProductCodeExact(String productCode)
        {
            String installSource;
            if (!Guid.TryParse(productCode, out Guid productGuid) || productGuid == Guid.Empty)
            {
                return null;
            }
            using (var uninstallKey = Registry.LocalMachine.OpenSubKey(Path.Combine(UninstallKeyPath, productCode)))
            {
                if (uninstallKey == null)
                {
                    return null;
                }
                if ((installSource = uninstallKey.GetValue("InstallSource", null) as String) == null)
                {
                    return null;
                }
            }
            return FromDirectory(installSource, productGuid);
        }
        /// <summary>
        /// Opens each .msi in the folder and compares its ProductCode as a GUID. The matching
        /// database is handed open to the returned context. Every other database is disposed, and
        /// files that fail to open or have no ProductCode are skipped.
        /// </summary>
        static MsiDatabaseQueryContext FromDirectory(String directory, Guid productCode)
        {
            Database database = null;
            if (!Directory.Exists(directory))
            {
                return null;
            }
            foreach (var file in Directory.GetFiles(directory, "*.msi"))
            {
                try
                {
                    database = new Database(file);
                    if (Guid.TryParse(database.GetProductCode(), out Guid databaseGuid) && databaseGuid == productCode)
                    {
                        return new MsiDatabaseQueryContext(database);
                    }
                    database.Dispose();
                }
                catch
                {
                    try
                    {
                        database?.Dispose();
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Accepts only an existing file with a .msi extension, in any letter case. Open failures
        /// are logged and return null instead of throwing.
        /// </summary>
        internal static MsiDatabaseQueryContext FromFilepath(String filepath)
        {
            if (!File.Exists(filepath) || Path.GetExtension(filepath).ToLowerInvariant() != ".msi")
            {
                return null;
            }
            try
            {
                return new MsiDatabaseQueryContext(new Database(filepath));
            }
            catch (Exception e)
            {
                Log.WriteException("An error occurred while attempting to create a Database object from an msi file path: " + filepath);
                Log.WriteException(e);
                return null;
            }
        }
    }
    /// <summary>
    /// Treats two strings as equal when they parse to the same GUID, so "{ABC...}" and "abc..."
    /// match. If either string fails to parse, they are unequal.
    /// </summary>
    class GuidComparer : EqualityComparer<String>
    {
        public override bool Equals(String guid1, String guid2)
        {
            try
            {
                return new Guid(guid1) == new Guid(guid2);
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode(String guid)
        {
            return new Guid(guid).GetHashCode();
        }
    }
    public static class MsiProperties
    {
        /// <summary>
        /// Normalizes the ProductCode property to uppercase braced form, for example "{0A1B...}". A
        /// missing or unparsable property throws.
        /// </summary>
        public static String GetProductCode(this Database database)
        {
            return Guid.Parse(database.GetProperty("ProductCode")).ToString("B").ToUpperInvariant();
        }
        public static String GetUpgradeCode(this Database database)
        {
            return Guid.Parse(database.GetProperty("UpgradeCode")).ToString("B").ToUpperInvariant();
        }
        /// <summary>
        /// Derives the folders from the normalized product code: the temp path joined with it, plus
        /// the Cabs and Binaries subfolders under that.
        /// </summary>
        public static String GetTemporaryStoragePath(this Database database)
        {
            return Path.Combine(Path.GetTempPath(), database.GetProductCode());
        }
        public static String GetTemporarySubstoragePath(this Database database)
        {
            return Path.Combine(database.GetTemporaryStoragePath(), "Cabs");
        }
        public static String GetTemporaryBinariesPath(this Database database)
        {
            return Path.Combine(database.GetTemporaryStoragePath(), "Binaries");
        }
        /// <summary>
        /// Uses a parameterized query and returns the first row's Value. A missing property or any
        /// error gives null.
        /// </summary>
        public static String GetProperty(this Database database, String propertyName)
        {
            String value = null;
            try
            {
                using (var view = database.OpenView("select `Value` from `Property` where `Property` = ?"))
                using (var parameters = new Record(propertyName))
                {
                    view.Execute(parameters);
                    using (var record = view.Fetch())
                    {
                        if (record != null)
                        {
                            value = record.GetString("Value");
                        }
                    }
                }
            }
            catch { }
            return value;
        }
        /// <summary>
        /// The column, table and condition are formatted directly into the SQL text. Only the first
        /// row is read, and any error gives null.
        /// </summary>
        public static String GetStringValue(this Database database, String tableName, String columnName, String condition)
        {
            String value = null;
            try
            {
                using (var view = database.OpenView("select {0} from {1} where {2}", columnName, tableName, condition))
                {
                    view.Execute();
                    using (var record = view.Fetch())
                    {
                        if (record != null)
                        {
                            value = record.GetString(columnName);
                        }
                    }
                }
            }
            catch { }
            return value;
        }
        /// <summary>
        /// Writes the first matching row's stream to the output file. If no row matches, nothing is
        /// written, and errors propagate to the caller.
        /// </summary>
        public static void GetStreamValue(this Database database, String tableName, String columnName, String condition, String outputFilePath)
        {
            using (var view = database.OpenView("select {0} from {1} where {2}", columnName, tableName, condition))
            {
                view.Execute();
                using (var record = view.Fetch())
                {
                    if (record != null)
                    {
                        record.GetStream(columnName, outputFilePath);
                    }
                }
            }
        }

        [Obsolete("Warning: This method has not yet been tested.", true)]
        public static String GetStreamValue(this Database database, String tableName, String columnName, String condition)
        {
            using (var view = database.OpenView("select {0} from {1} where {2}", columnName, tableName, condition))
            {
                view.Execute();
                using (var record = view.Fetch())
                {
                    if (record != null)
                    {
                        using (var stream = new StreamReader(record.GetStream(columnName)))
                        {
                            var value = stream.ReadToEnd();
                            System.Diagnostics.Debugger.Launch();
                            System.Diagnostics.Debugger.Break();
                            return value;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null handle throws ArgumentNullException and a closed one throws
        /// ObjectDisposedException. handleObject supplies the name used in both.
        /// </summary>
        public static void CheckAvailability(this InstallerHandle installerHandle, String handleObject = null)
        {
            if (installerHandle == null)
            {
                throw new ArgumentNullException(handleObject ?? "Handle of unknown type.");
            }
            if (installerHandle.IsClosed)
            {
                throw new ObjectDisposedException(handleObject ?? "Handle of type: " + installerHandle.GetType().ToString(), "The installer handle has already been closed.");
            }
        }
        public static Boolean IsAvailable(this InstallerHandle installerHandle)
        {
            return (installerHandle != null && !installerHandle.IsClosed);
        }

        /// <summary>
        /// True only when the path already equals its full, trimmed form, compared ordinally. A
        /// relative path such as "data\a" resolves to a different string and gives false.
        /// </summary>
        public static Boolean IsPathMsiFormatted(String path)
        {
            return !String.IsNullOrEmpty(path) && String.Equals(path, FormatPath(path), StringComparison.Ordinal);
        }
        /// <summary>
        /// Null or empty input gives null. Anything else is resolved to a full path against the
        /// current directory and trimmed.
        /// </summary>
        public static String FormatPath(String path)
        {
            return String.IsNullOrEmpty(path) ? null : Path.GetFullPath(path).Trim();
        }
    }
}

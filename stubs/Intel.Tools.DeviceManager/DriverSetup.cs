// Stand-in for the maker's Intel.Tools.DeviceManager library (the real one can't be had). Windows
// stages a driver package in its driver store (...\DriverStore\FileRepository\<inf>_<id>\<inf>)
// and publishes its INF as %windir%\INF\oemN.inf. Here a plain folder stands in for both: its
// root is the DRIVERSTORE_ROOT environment variable, else "DriverStore" under the temp folder,
// with FileRepository\ and INF\ below it laid out as Windows lays them out. Nothing is installed
// or uninstalled: the setups only report what the folder holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Intel.Tools.DeviceManager
{
    /// <summary>SetupAPI's DiInstallDriver flags.</summary>
    [Flags]
    public enum DiInstallDriverFlags : uint
    {
        None = 0x0,
        Force = 0x2,
    }

    /// <summary>DIFxAPI's DriverPackageInstall flags.</summary>
    [Flags]
    public enum DriverPackageInstallFlags : uint
    {
        None = 0x0,
        Force = 0x4,
    }

    /// <summary>A driver package given by its INF file.</summary>
    public class Driver
    {
        public Driver(string infPath)
        {
            InfPath = infPath;
            using (var inf = new InfFile(infPath))
            {
                Version = inf.Version?.Version;
            }
        }

        public string InfPath { get; private set; }
        public Version Version { get; private set; }
        public DriverSetup Setup => new DeviceDriverSetup(InfPath);
    }

    /// <summary>What the driver store holds of the driver package that an INF file belongs to.</summary>
    public abstract class DriverSetup
    {
        protected DriverSetup(string inf)
        {
            Inf = inf;
        }

        public string Inf { get; private set; }

        public static string DriverStoreRoot =>
            Environment.GetEnvironmentVariable("DRIVERSTORE_ROOT") ?? Path.Combine(Path.GetTempPath(), "DriverStore");

        /// <summary>The INF of the store package that holds this same driver package, else null.</summary>
        public string DriverStoreLocation => StagedInfs(Path.GetFileName(Inf)).FirstOrDefault(staged => SameContents(staged, Inf));

        /// <summary>The published oemN.inf of the store package, else null.</summary>
        public string PublishedLocation
        {
            get
            {
                var staged = DriverStoreLocation;
                var published = Path.Combine(DriverStoreRoot, "INF");
                return staged == null || !Directory.Exists(published) ? null
                    : Directory.GetFiles(published, "oem*.inf").OrderBy(path => path, StringComparer.OrdinalIgnoreCase).FirstOrDefault(path => SameContents(path, staged));
            }
        }

        /// <summary>The drivers in the store that were staged from an INF of the same name.</summary>
        public IEnumerable<Driver> InstalledDrivers => StagedInfs(Path.GetFileName(Inf)).Select(staged => new Driver(staged)).ToList();

        private static IEnumerable<string> StagedInfs(string infName)
        {
            var repository = Path.Combine(DriverStoreRoot, "FileRepository");
            if (!Directory.Exists(repository))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.GetDirectories(repository, infName + "_*")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Select(package => Path.Combine(package, infName))
                .Where(File.Exists);
        }

        private static bool SameContents(string path1, string path2)
        {
            return File.Exists(path1) && File.Exists(path2) && File.ReadAllBytes(path1).SequenceEqual(File.ReadAllBytes(path2));
        }
    }

    /// <summary>A device driver, installed through SetupAPI or DIFx.</summary>
    public class DeviceDriverSetup : DriverSetup
    {
        public DeviceDriverSetup(string inf) : base(inf) { }

        public bool PreferDifx { get; set; }
        public DiInstallDriverFlags SetupDiFlags { get; set; }
        public DriverPackageInstallFlags DifxFlags { get; set; }
        public IntPtr WindowHandle { get; set; }
    }

    /// <summary>A driver installed by running an INF section.</summary>
    public class DriverSectionSetup : DriverSetup
    {
        public DriverSectionSetup(string inf) : base(inf) { }

        public int Mode { get; set; }
        public string InstallSection { get; set; }
        public string UninstallSection { get; set; }
    }

    /// <summary>A network component installed through the network configuration.</summary>
    public class NetworkConfigurationSetup : DriverSetup
    {
        public NetworkConfigurationSetup(string inf) : base(inf) { }
    }
}

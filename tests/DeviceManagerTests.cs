/*
 * Tests INF parsing and driver store lookup, with the driver store moved to a per-test temp folder
 * through the DRIVERSTORE_ROOT environment variable. The constructor sets that variable and
 * Dispose clears it. The InfFile checks write short INF texts and cover DriverVer parsing and how
 * Manufacturer decorations limit architecture, OS version and product type. The DeviceDriverSetup
 * checks lay out FileRepository and INF folders under the moved root. The last test shows which
 * setup class each Driver row's behaviour fields choose.
 */
using System;
using System.IO;
using System.Linq;
using Intel.Deployment.WindowsInstaller;
using Intel.Tools.DeviceManager;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Intel.Deployment.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose run around every
    /// test.
    /// </summary>
    public class DeviceManagerTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form gives each instance its own folder name.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N"));

        public DeviceManagerTests()
        {
            Directory.CreateDirectory(_Folder);
            // Environment variables are process-wide, so this setting is seen by all code in the
            // test process until Dispose clears it.
            Environment.SetEnvironmentVariable("DRIVERSTORE_ROOT", Path.Combine(_Folder, "DriverStore"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DRIVERSTORE_ROOT", null);
            Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// Creates any missing parent folders, so the name may be a relative path such as
        /// "pkg/netdrv.inf".
        /// </summary>
        private string Inf(string name, string text)
        {
            var path = Path.Combine(_Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void InfFile_ReadsDriverVerAndModelsDecorations()
        {
            using (var inf = new InfFile(Inf("a.inf", TestPackage.InfText)))
            {
                Assert.Equal(new Version(1, 2, 3, 4), inf.Version.Version);
                // The test expects amd64 and x64 to be treated as the same architecture.
                Assert.True(inf.IsInstallableOnOS(true, "amd64", new Version(10, 0), OSProductType.Workstation));
                Assert.True(inf.IsInstallableOnOS(true, "x64", new Version(10, 0, 19041), OSProductType.Server));
                // Version 6.3 is rejected, while 10.0 is accepted for the same architecture.
                Assert.False(inf.IsInstallableOnOS(true, "amd64", new Version(6, 3), OSProductType.Workstation));
                Assert.False(inf.IsInstallableOnOS(true, "x86", new Version(10, 0), OSProductType.Workstation));
                // With false as the first argument the INF is rejected even on a matching OS.
                Assert.False(inf.IsInstallableOnOS(false, "amd64", new Version(10, 0), OSProductType.Workstation));
            }
            // The decoration's product-type part limits this INF to servers, and text after ';' is
            // an INF comment. There is no Version section, so Version is null.
            using (var server = new InfFile(Inf("s.inf", "[Manufacturer]\r\n%M%=Models, NTamd64.6.1.3 ; servers\r\n")))
            {
                Assert.True(server.IsInstallableOnOS(true, "amd64", new Version(6, 3), OSProductType.Server));
                Assert.False(server.IsInstallableOnOS(true, "amd64", new Version(6, 3), OSProductType.Workstation));
                Assert.Null(server.Version);
            }
            // An undecorated Models entry is expected to be accepted for x86 and rejected for
            // amd64.
            using (var plain = new InfFile(Inf("p.inf", "[Version]\r\nDriverVer = 1/2/2020, 5.6.7.8\r\n[Manufacturer]\r\n\"Plain\"=Models\r\n")))
            {
                Assert.Equal(new Version(5, 6, 7, 8), plain.Version.Version);
                Assert.True(plain.IsInstallableOnOS(true, "x86", new Version(10, 0), OSProductType.Workstation));
                Assert.False(plain.IsInstallableOnOS(true, "amd64", new Version(10, 0), OSProductType.Workstation));
            }
            // A DriverVer that does not parse gives a null Version instead of throwing.
            using (var bad = new InfFile(Inf("b.inf", "[Version]\r\nDriverVer=yesterday,one\r\n")))
            {
                Assert.Null(bad.Version);
            }
            Assert.Throws<FileNotFoundException>(() => new InfFile(Path.Combine(_Folder, "missing.inf")));
        }

        [Fact]
        public void DriverSetup_FindsItsPackageInTheStagedStore()
        {
            var inf = Inf("pkg/netdrv.inf", TestPackage.InfText);
            // Before any store copy exists, the setup finds no location and no installed drivers.
            Assert.Null(new DeviceDriverSetup(inf).DriverStoreLocation);
            Assert.Empty(new DeviceDriverSetup(inf).InstalledDrivers);

            // Two repository copies of netdrv.inf with different versions, two published oemN
            // copies, and one copy under another INF name that must be ignored.
            var older = Inf("DriverStore/FileRepository/netdrv.inf_amd64_0a/netdrv.inf", TestPackage.InfText.Replace("1.2.3.4", "1.0.0.0"));
            var staged = Inf("DriverStore/FileRepository/netdrv.inf_amd64_1b/netdrv.inf", TestPackage.InfText);
            Inf("DriverStore/INF/oem7.inf", TestPackage.InfText.Replace("1.2.3.4", "1.0.0.0"));
            var published = Inf("DriverStore/INF/oem9.inf", TestPackage.InfText);
            Inf("DriverStore/FileRepository/other.inf_amd64_2c/other.inf", TestPackage.InfText);

            var setup = new DeviceDriverSetup(inf);
            // The store and published locations chosen are the copies whose version matches the
            // source INF, 1.2.3.4.
            Assert.Equal(staged, setup.DriverStoreLocation);
            Assert.Equal(published, setup.PublishedLocation);
            // Both repository copies of netdrv.inf are listed as installed, older first in this
            // layout.
            Assert.Equal(new[] { older, staged }, setup.InstalledDrivers.Select(driver => driver.Setup.DriverStoreLocation));
            Assert.Equal(new[] { "1.0.0.0", "1.2.3.4" }, setup.InstalledDrivers.Select(driver => driver.Version.ToString()));
        }

        [Fact]
        public void DriverRowSetup_FollowsTheBehaviourField()
        {
            // Three Driver rows separated by semicolons; each sets a different one of the setup
            // fields.
            var rows = "Driver.dev,f_inf,c_drv,1,14021,,;Driver.sec,f_inf,c_drv,1,,4|Install.NT,;Driver.net,f_inf,c_drv,1,,,1";
            using (var package = new TestPackage(rows))
            using (var db = new Database(package.Path_))
            {
                var drivers = DriverTable.GetTable(db);
                // The INF is extracted first because the device setup points at the extracted
                // path, and the finally block disposes the cabinet again.
                drivers["Driver.dev"].SetupFile.Extract();
                try
                {
                    var device = Assert.IsType<DeviceDriverSetup>(drivers["Driver.dev"].Setup);
                    Assert.True(device.PreferDifx);
                    Assert.Equal(DiInstallDriverFlags.Force, device.SetupDiFlags);
                    // The expected flags are an exact cast, so any change to how the field is
                    // mapped to these flags fails this assert.
                    Assert.Equal((DriverPackageInstallFlags)0x14, device.DifxFlags);
                    Assert.Equal(IntPtr.Zero, device.WindowHandle);
                    Assert.Equal(drivers["Driver.dev"].SetupFile.ExtractPath, device.Inf);

                    var section = Assert.IsType<DriverSectionSetup>(drivers["Driver.sec"].Setup);
                    // The field "4|Install.NT" is split at the bar into Mode and InstallSection.
                    Assert.Equal(4, section.Mode);
                    Assert.Equal("Install.NT", section.InstallSection);

                    // A row with only the last field set gives a network configuration setup.
                    Assert.IsType<NetworkConfigurationSetup>(drivers["Driver.net"].Setup);
                }
                finally
                {
                    drivers["Driver.dev"].SetupFile.Media.MediaCabinet.Dispose();
                }
            }
        }
    }
}

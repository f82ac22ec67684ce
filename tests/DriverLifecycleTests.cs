/*
 * Follows a driver row through its lifecycle. It is registered in and removed from the SDF
 * tracking key, older drivers are found for removal during an upgrade, they are copied into and
 * deleted from a rollback cache, and the setup file is resolved from a redirected source. Each
 * test starts from the same registry state. The constructor points DRIVERSTORE_ROOT at a
 * per-instance folder, deletes Software\Test and the old product's Uninstall key, then creates an
 * empty tracking key. Dispose detaches the log and undoes all of this. Tests that need log lines
 * route Log into the _Log list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intel.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Intel.Deployment.Tests
{
    /// <summary>Tracking, upgrade removal, the rollback cache and re-sourcing, in Mono's registry.</summary>
    public class DriverLifecycleTests : IDisposable
    {
        /// <summary>
        /// The tracking key that the package's Registry.netdrv row points at, below
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string TrackingKey = @"Software\Test\SDF\Drivers\netdrv";
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Product code of the older product; its Uninstall key is pointed at a second package in
        /// the upgrade test.
        /// </summary>
        private const string OldProductCode = "{9E8D7C6B-5A49-4382-9170-6F5E4D3C2B1A}";
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "life-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _Log = new List<string>();

        public DriverLifecycleTests()
        {
            Directory.CreateDirectory(_Folder);
            Environment.SetEnvironmentVariable("DRIVERSTORE_ROOT", Path.Combine(_Folder, "DriverStore"));
            // Cleaning before creating keeps keys left by a failed earlier run out of this test.
            CleanRegistry();
            // CreateSubKey returns an open key, which is closed at once because only its existence
            // matters.
            Registry.LocalMachine.CreateSubKey(TrackingKey).Dispose();
        }

        public void Dispose()
        {
            Log.Initialize(null, null);
            CleanRegistry();
            Environment.SetEnvironmentVariable("DRIVERSTORE_ROOT", null);
            Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// Passing false lets cleanup run when the keys are already gone.
        /// </summary>
        private static void CleanRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Test", false);
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + OldProductCode, false);
        }

        /// <summary>
        /// Writes under the DriverStore folder that DRIVERSTORE_ROOT names, so the driver setup
        /// finds these files.
        /// </summary>
        private string Stage(string relativePath, string text)
        {
            var path = Path.Combine(_Folder, "DriverStore", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Tracking_RegistersAndUnregistersTheProduct()
        {
            var staged = Stage(@"FileRepository/netdrv.inf_amd64_1b/netdrv.inf", TestPackage.InfText);
            var published = Stage(@"INF/oem4.inf", TestPackage.InfText);
            using (var key = Registry.LocalMachine.OpenSubKey(TrackingKey, true))
            {
                // Starts Products with an empty entry, another product, and this product's code in
                // lower case.
                key.SetValue("Products", new[] { "", "{AAAAAAAA-0000-4000-8000-000000000001}", TestPackage.ProductCode.ToLowerInvariant() }, RegistryValueKind.MultiString);
            }
            // Driver.untracked uses f_sys, and the test expects no tracking key to be found for
            // it.
            using (var package = new TestPackage("Driver.netdrv,f_inf,c_drv,1,14020,,;Driver.untracked,f_sys,c_drv,1,14020,,"))
            using (var db = new Database(package.Path_))
            {
                Log.Initialize(_Log.Add, "");
                var drivers = DriverTable.GetTable(db);
                var driver = drivers["Driver.netdrv"];
                driver.SetupFile.Extract();
                try
                {
                    driver.RegisterWithSDFTracking();
                    // Registering writes the store and published locations found in the staged
                    // store into the tracking key.
                    Assert.Equal(staged, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + TrackingKey, "DriverStoreLocation", null));
                    Assert.Equal(published, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + TrackingKey, "PublishedLocation", null));
                    // The empty entry is dropped and no upper-case copy of this product's code is
                    // added next to the lower-case one.
                    Assert.Equal(new[] { "{AAAAAAAA-0000-4000-8000-000000000001}", TestPackage.ProductCode.ToLowerInvariant() },
                        (string[])Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + TrackingKey, "Products", null));

                    // Unregistering removes only this product's code and keeps the other product.
                    driver.UnregisterWithSDFTracking();
                    Assert.Equal(new[] { "{AAAAAAAA-0000-4000-8000-000000000001}" }, (string[])Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + TrackingKey, "Products", null));

                    drivers["Driver.untracked"].RegisterWithSDFTracking();
                    // Missing tracking keys are logged, not thrown, with the four-space indent the
                    // expected text shows.
                    Assert.Contains("    Could not find driver tracking key: Driver.untracked", _Log);

                    // A row built directly, with a tracking key under an IIF path, is recognised
                    // as a legacy driver.
                    var legacy = new DriverRow
                    {
                        TrackingKey = new RegistryRow { Root = RegistryRoot.LocalMachine, Key = @"Software\Test\IIF\Drivers", Name = Guid.NewGuid().ToString("B") }
                    };
                    Assert.True(legacy.IsLegacyIIFDriver);
                    legacy.RegisterWithSDFTracking();
                    // Registering a legacy driver writes nothing, so the IIF key is never created.
                    Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Test\IIF"));
                }
                finally
                {
                    driver.SetupFile.Media.MediaCabinet.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets up an upgrade in which the tracking key lists only the old product and points at a
        /// staged INF.
        /// </summary>
        [Fact]
        public void UpgradeInstall_FindsTheOldDriversAndCachesThem()
        {
            var staged = Stage(@"FileRepository/netdrv.inf_amd64_1b/netdrv.inf", TestPackage.InfText);
            using (var key = Registry.LocalMachine.OpenSubKey(TrackingKey, true))
            {
                key.SetValue("Products", new[] { OldProductCode.ToLowerInvariant() }, RegistryValueKind.MultiString);
                key.SetValue("DriverStoreLocation", staged);
            }
            using (var oldPackage = new TestPackage(productCode: OldProductCode))
            using (var package = new TestPackage("Driver.netdrv,f_inf,c_drv,10000001,14020,,"))
            {
                using (var uninstall = Registry.LocalMachine.CreateSubKey(Uninstall + OldProductCode))
                {
                    // The old product's Uninstall key points at its package folder.
                    uninstall.SetValue("InstallSource", oldPackage.Folder);
                }
                var target = Path.Combine(_Folder, "target");
                // PRODUCT_IS_UPGRADE together with WIX_UPGRADE_DETECTED marks this as an upgrade
                // of the old product, and the install folder is moved under the test folder.
                var session = SessionTests.Open(package.Path_, null, "PRODUCT_IS_UPGRADE", "1", "WIX_UPGRADE_DETECTED", OldProductCode, "ProgramFilesFolder", target);
                try
                {
                    var driver = DriverTable.GetTable(session).Single();
                    driver.SetupFile.Extract();
                    // The cache sits under the driver's target folder, for example
                    // target\Drivers\NetDrv\RollbackCache.
                    var rollbackCache = Path.Combine(target, "Drivers", "NetDrv", "RollbackCache");
                    Assert.Equal(rollbackCache, driver.RollbackCache);

                    var removed = driver.DriversToRemove;
                    // Legacy IIF drivers are matched by their product's key name in upper case, and
                    // Mono's registry gives key names back in lower case: that part can't run here.
                    Assert.Single(removed);
                    Assert.Equal("Driver.netdrv", removed[0].Id);
                    Assert.Equal(new[] { OldProductCode.ToLowerInvariant() }, removed[0].UnregisterFromProducts);
                    // The cached copy keeps the repository folder name, giving
                    // RollbackCache\netdrv.inf_amd64_1b\netdrv.inf.
                    Assert.Equal(Path.Combine(rollbackCache, "netdrv.inf_amd64_1b", "netdrv.inf"), removed[0].SetupFilePath);

                    // PopulateRollbackCache copies the staged INF to that path.
                    driver.PopulateRollbackCache();
                    Assert.Equal(File.ReadAllText(staged), File.ReadAllText(removed[0].SetupFilePath));
                    driver.DeleteRollbackCache();
                    Assert.False(Directory.Exists(rollbackCache));
                    // A second delete, on a cache that is already gone, must not throw.
                    driver.DeleteRollbackCache();
                }
                finally
                {
                    // A fresh table is read because the driver variable belongs to the try block.
                    DriverTable.GetTable(session).Single().SetupFile.Media.MediaCabinet.Dispose();
                    Log.Initialize(null, null);
                    session.Close();
                }

                // Without PRODUCT_IS_UPGRADE no old drivers are listed, even though an upgrade is
                // detected.
                var install = SessionTests.Open(package.Path_, null, "WIX_UPGRADE_DETECTED", OldProductCode);
                try
                {
                    Assert.Empty(DriverTable.GetTable(install).Single().DriversToRemove);
                }
                finally
                {
                    install.Close();
                }
            }
        }

        /// <summary>
        /// Shows how ResolveSetupFilePath picks between the packaged INF and a copy found under a
        /// source folder.
        /// </summary>
        [Fact]
        public void ResolveSetupFilePath_SearchesTheRedirectedSource()
        {
            using (var package = new TestPackage())
            {
                var target = Path.Combine(_Folder, "target");
                var session = SessionTests.Open(package.Path_, null, "ProgramFilesFolder", target);
                try
                {
                    var driver = DriverTable.GetTable(session).Single();
                    var packaged = Path.Combine(target, "Drivers", "NetDrv", "netdrv.inf");

                    // With no source, the path is the file's target under the moved install folder
                    // and nothing is redirected.
                    driver.ResolveSetupFilePath(null);
                    Assert.Equal(packaged, driver.SetupFilePath);
                    Assert.False(driver.IsSourceRedirected);

                    var source = Path.Combine(_Folder, "source");
                    Directory.CreateDirectory(Path.Combine(source, "b", "deeper"));
                    File.WriteAllText(Path.Combine(source, "b", "deeper", "netdrv.inf"), "inf");
                    // The INF is found two folders deep, while SetupFilePath stays on the packaged
                    // path, which does not exist.
                    driver.ResolveSetupFilePath(source);
                    Assert.Equal(Path.Combine(source, "b", "deeper", "netdrv.inf"), driver.RedirectedSetupFilePath);
                    Assert.Equal(packaged, driver.SetupFilePath);
                    Assert.False(File.Exists(packaged));
                    // The setup object follows the redirected path.
                    Assert.Equal(driver.RedirectedSetupFilePath, driver.Setup.Inf);

                    Directory.CreateDirectory(Path.Combine(source, "a"));
                    File.WriteAllText(Path.Combine(source, "a", "netdrv.inf"), "inf");
                    // With two copies under the source only the name is asserted, so which copy
                    // wins is left open.
                    driver.ResolveSetupFilePath(source);
                    Assert.EndsWith("netdrv.inf", driver.RedirectedSetupFilePath);
                    Assert.True(driver.IsSourceRedirected);

                    Directory.CreateDirectory(Path.GetDirectoryName(packaged));
                    File.WriteAllText(packaged, "inf");
                    // When the source holds no copy, the redirect is cleared and Setup falls back
                    // to the packaged INF, which now exists.
                    driver.ResolveSetupFilePath(Path.Combine(_Folder, "nowhere"));
                    Assert.Null(driver.RedirectedSetupFilePath);
                    Assert.Equal(packaged, driver.Setup.Inf);
                    // Resolving against the source again redirects once more, even though the
                    // packaged INF exists.
                    driver.ResolveSetupFilePath(source);
                    Assert.Equal(driver.RedirectedSetupFilePath, driver.Setup.Inf);
                }
                finally
                {
                    Log.Initialize(null, null);
                    session.Close();
                }
            }
        }
    }
}

/*
 * Prints a package's product name and code, then each driver table row's setup behaviour and
 * kind-specific settings, and copies the driver's files out of their cabinets into
 * destination\driver id\relative path. The database stays open for the whole run, and cabinets are
 * disposed only after every driver is done. A missing package argument returns 1; otherwise 0.
 */
using System;
using System.IO;
using System.Linq;
using Intel.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller;

namespace Intel.Deployment.Examples
{
    /// <summary>
    /// Lists the drivers of a package with their setup behaviours, then extracts each driver's
    /// files, laid out as they install, into a folder.
    /// Usage: DriverList.exe package.msi [destination]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: DriverList.exe package.msi [destination]");
                return 1;
            }
            // With no second argument the files go to a relative drivers folder under the current
            // directory.
            var destination = args.Length > 1 ? args[1] : "drivers";

            using (var database = new Database(args[0]))
            {
                Console.WriteLine("Product {0} {1}", database.GetProperty("ProductName"), database.GetProductCode());
                foreach (var driver in DriverTable.GetTable(database))
                {
                    var behavior = driver.CustomSetupBehavior;
                    Console.WriteLine("Driver {0}: {1}", driver.Id, driver.SetupFile.FileName);
                    Console.WriteLine("    Vital {0}, install sequence {1}, uninstall sequence {2}, upgrade {3}, reporting {4}",
                        behavior.Vital, behavior.InstallSequence, behavior.UninstallSequence, behavior.UpgradeInstallAction, behavior.Reporting);
                    if (driver.IsDeviceDriver)
                    {
                        Console.WriteLine("    Device driver: SetupDi flags {0}, DIFx flags {1}, prefer DIFx {2}, install {3}",
                            driver.DeviceDriverSetupBehavior.SetupDiFlags, driver.DeviceDriverSetupBehavior.DifxFlags,
                            driver.DeviceDriverSetupBehavior.PreferDifx, driver.DeviceDriverSetupBehavior.Install);
                    }
                    else if (driver.IsInfSectionDriver)
                    {
                        Console.WriteLine("    INF sections: {0}", driver.InfSectionSetupBehavior.ToRecordField());
                    }
                    else
                    {
                        Console.WriteLine("    Network configuration");
                    }

                    // Grouping by cabinet lets each cabinet extract all of this driver's files it
                    // holds in one call; the copy loop below then reads each file's ExtractPath.
                    foreach (var cabinet in driver.Files.GroupBy(file => file.Media.MediaCabinet))
                    {
                        cabinet.Key.ExtractFiles(cabinet);
                    }
                    foreach (var file in driver.Files)
                    {
                        // For driver D1 and a file whose relative path is x64\d.sys, the default
                        // target is drivers\D1\x64\d.sys.
                        var target = Path.Combine(destination, driver.Id, driver.RelativeFilePaths[file.Id]);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwrite is on, so a rerun into the same folder replaces earlier
                        // copies.
                        File.Copy(file.ExtractPath, target, true);
                        Console.WriteLine("    {0}", target);
                    }
                }
                // Media rows can share a cabinet, so Distinct disposes each cabinet once.
                foreach (var cabinet in MediaTable.GetTable(database).Select(media => media.MediaCabinet).Distinct())
                {
                    cabinet.Dispose();
                }
            }
            return 0;
        }
    }
}

/*
 * Builds a throwaway Windows Installer database for tests in its own temporary folder. Three small
 * files are written to disk and packed into an MSZIP cabinet by running gcab, and that cabinet is
 * embedded in the database's _Streams table. Table rows are inserted positionally through Insert,
 * so the values passed must match each table's column order. The Driver rows can be replaced by
 * the caller, and Dispose removes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace Intel.Deployment.Tests
{
    /// <summary>
    /// Makes a small driver package through DTF itself: the tables part 002 reads, and its files
    /// in an embedded MSZIP cabinet made with gcab.
    /// </summary>
    public sealed class TestPackage : IDisposable
    {
        /// <summary>
        /// The constructor stores the product code lowercased and without braces, so the Property
        /// row does not match this constant as written.
        /// </summary>
        public const string ProductCode = "{6F0C4A38-1B2D-4E5F-8A9B-0C1D2E3F4A5B}";
        public const string UpgradeCode = "{0A1B2C3D-4E5F-4061-8293-A4B5C6D7E8F9}";

        /// <summary>
        /// Its length is used as the FileSize of f_inf, and since WriteAllText writes UTF-8 without
        /// a BOM, that matches the bytes on disk for this ASCII text.
        /// </summary>
        public static readonly string InfText =
            "[Version]\r\nSignature=\"$Windows NT$\"\r\nDriverVer=03/15/2021,1.2.3.4\r\n" +
            "[Manufacturer]\r\n%Mfg%=Models,NTamd64.10.0\r\n[Strings]\r\nMfg=\"Test\"\r\n";

        /// <summary>
        /// driverRows holds Driver rows separated by ';', each with seven comma-separated values,
        /// where an empty value becomes null, for example "D1,f_inf,c_drv,1,,,".
        /// </summary>
        public TestPackage(string driverRows = null, string productCode = ProductCode)
        {
            // A GUID in the folder name gives each instance its own folder, so packages never
            // share files.
            Folder = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Path_ = System.IO.Path.Combine(Folder, "test.msi");
            var files = new Dictionary<string, string>
            {
                { "f_inf", InfText },
                { "f_sys", "driver binary" },
                { "f_readme", "read me" },
            };
            var cabinetFolder = System.IO.Path.Combine(Folder, "cab");
            Directory.CreateDirectory(cabinetFolder);
            foreach (var file in files)
            {
                // Each file is named after its File table key, so the names inside the cabinet
                // match the File rows.
                File.WriteAllText(System.IO.Path.Combine(cabinetFolder, file.Key), file.Value);
            }
            var cabinet = System.IO.Path.Combine(Folder, "Data1.cab");
            // gcab runs in the cabinet folder so that the bare names resolve; -c creates, -n
            // stores names without paths and -z compresses, and Run throws if gcab fails.
            Run("gcab", "-c -n -z \"" + cabinet + "\" f_inf f_sys f_readme", cabinetFolder);

            using (var db = new Database(Path_, DatabaseOpenMode.Create))
            {
                db.Execute("CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL LOCALIZABLE PRIMARY KEY `Property`)");
                db.Execute("CREATE TABLE `Directory` (`Directory` CHAR(72) NOT NULL, `Directory_Parent` CHAR(72), `DefaultDir` CHAR(255) NOT NULL LOCALIZABLE PRIMARY KEY `Directory`)");
                db.Execute("CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `ComponentId` CHAR(38), `Directory_` CHAR(72) NOT NULL, `Attributes` SHORT NOT NULL, `Condition` CHAR(255), `KeyPath` CHAR(72) PRIMARY KEY `Component`)");
                db.Execute("CREATE TABLE `File` (`File` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `FileName` CHAR(255) NOT NULL LOCALIZABLE, `FileSize` LONG NOT NULL, `Version` CHAR(72), `Language` CHAR(20), `Attributes` SHORT, `Sequence` LONG NOT NULL PRIMARY KEY `File`)");
                db.Execute("CREATE TABLE `Media` (`DiskId` SHORT NOT NULL, `LastSequence` LONG NOT NULL, `DiskPrompt` CHAR(64) LOCALIZABLE, `Cabinet` CHAR(255), `VolumeLabel` CHAR(32), `Source` CHAR(72) PRIMARY KEY `DiskId`)");
                db.Execute("CREATE TABLE `Registry` (`Registry` CHAR(72) NOT NULL, `Root` SHORT NOT NULL, `Key` CHAR(255) NOT NULL LOCALIZABLE, `Name` CHAR(255) LOCALIZABLE, `Value` LONGCHAR LOCALIZABLE, `Component_` CHAR(72) NOT NULL PRIMARY KEY `Registry`)");
                db.Execute("CREATE TABLE `_Validation` (`Table` CHAR(32) NOT NULL, `Column` CHAR(32) NOT NULL, `Nullable` CHAR(4) NOT NULL, `MinValue` LONG, `MaxValue` LONG, `KeyTable` CHAR(255), `KeyColumn` SHORT, `Category` CHAR(32), `Set` CHAR(255), `Description` CHAR(255) PRIMARY KEY `Table`, `Column`)");
                db.Execute("CREATE TABLE `Driver` (`Driver` CHAR(72) NOT NULL, `File_` CHAR(72) NOT NULL, `Component_` CHAR(72) NOT NULL, `CustomSetupBehavior` CHAR(32), `DeviceDriverSetupBehavior` CHAR(32), `InfSectionSetupBehavior` CHAR(255), `NetworkConfigurationSetupBehavior` CHAR(32) PRIMARY KEY `Driver`)");

                // For example, the default code becomes 6f0c4a38-1b2d-4e5f-8a9b-0c1d2e3f4a5b.
                Insert(db, "Property", "ProductCode", productCode.ToLowerInvariant().Trim('{', '}'));
                Insert(db, "Property", "UpgradeCode", UpgradeCode);
                Insert(db, "Property", "ProductName", "Test Driver");
                Insert(db, "Directory", "TARGETDIR", null, "SourceDir");
                Insert(db, "Directory", "ProgramFilesFolder", "TARGETDIR", ".");
                // DefaultDir uses the installer's target:source form with short|long names.
                Insert(db, "Directory", "INSTALLDIR", "ProgramFilesFolder", "INSTDIR|Drivers:SRCDIR|Source");
                Insert(db, "Directory", "DRVDIR", "INSTALLDIR", "NetDrv");
                Insert(db, "Component", "c_drv", "{11111111-2222-3333-4444-555555555555}", "DRVDIR", 0, null, "f_inf");
                Insert(db, "Component", "c_doc", "{21111111-2222-3333-4444-555555555555}", "INSTALLDIR", 0, null, "f_readme");
                // This component has no ComponentId and no key path.
                Insert(db, "Component", "c_none", null, "INSTALLDIR", 0, null, null);
                // The sizes match the text written above: "driver binary" is 13 characters and
                // "read me" is 7, and the Sequence values 1 to 3 order the files for the Media
                // rows.
                Insert(db, "File", "f_inf", "c_drv", "NETDRV~1.INF|netdrv.inf", InfText.Length, null, null, 0, 1);
                Insert(db, "File", "f_sys", "c_drv", "netdrv.sys", 13, null, null, 0, 2);
                Insert(db, "File", "f_readme", "c_doc", "README~1.TXT|readme.txt", 7, null, null, 0, 3);
                // Disk 1 covers sequences up to 2 and disk 2 covers 3 to 5, and both name the
                // embedded stream Data1.cab, which the leading '#' marks.
                Insert(db, "Media", 1, 2, null, "#Data1.cab", null, null);
                Insert(db, "Media", 2, 5, null, "#Data1.cab", null, null);
                // Root 2 is HKEY_LOCAL_MACHINE, and "[~]" below marks a null-delimited
                // multi-string value.
                Insert(db, "Registry", "regSDFTracking", 2, @"Software\Test\SDF", null, null, "c_drv");
                Insert(db, "Registry", "regSDFTracking_Drivers", 2, @"Software\Test\SDF\Drivers", null, null, "c_drv");
                Insert(db, "Registry", "Registry.netdrv", 2, @"Software\Test\SDF\Drivers\netdrv", null, null, "c_drv");
                Insert(db, "Registry", "Registry.netdrv.Products", 2, @"Software\Test\SDF\Drivers\netdrv", "Products", "[~]", "c_drv");
                Insert(db, "Registry", "Registry.netdrv.DriverStoreLocation", 2, @"Software\Test\SDF\Drivers\netdrv", "DriverStoreLocation", null, "c_drv");
                Insert(db, "Registry", "Registry.netdrv.PublishedLocation", 2, @"Software\Test\SDF\Drivers\netdrv", "PublishedLocation", null, "c_drv");
                // The key shares the text prefix "SDF" with the rows above but is a sibling key,
                // and it belongs to c_doc, not c_drv.
                Insert(db, "Registry", "regOther", 2, @"Software\Test\SDFOther", "x", "1", "c_doc");
                Insert(db, "_Validation", "File", "Component_", "N", null, null, "Component", 1, "Identifier", null, "Foreign key into the Component table.");
                Insert(db, "_Validation", "File", "Sequence", "N", 1, 32767, null, null, null, null, null);
                // By default there is one row with "1" as CustomSetupBehavior and "14020" as
                // DeviceDriverSetupBehavior, and the last two columns null. A row with fewer than
                // seven values throws IndexOutOfRangeException.
                foreach (var row in (driverRows ?? "Driver.netdrv,f_inf,c_drv,1,14020,,").Split(';'))
                {
                    var values = row.Split(',');
                    Insert(db, "Driver", values[0], values[1], values[2], Blank(values[3]), Blank(values[4]), Blank(values[5]), Blank(values[6]));
                }
                // The stream name must equal the cabinet name after the '#' in the Media rows.
                using (var view = db.OpenView("INSERT INTO `_Streams` (`Name`, `Data`) VALUES (?, ?)"))
                using (var record = new Record(2))
                {
                    record[1] = "Data1.cab";
                    record.SetStream(2, cabinet);
                    view.Execute(record);
                }
                // Without Commit the new database is closed with none of these tables or rows
                // saved.
                db.Commit();
            }
        }

        public string Folder { get; private set; }
        public string Path_ { get; private set; }

        /// <summary>
        /// This turns an empty field from driverRows into a null column value.
        /// </summary>
        private static string Blank(string value) => value == "" ? null : value;

        /// <summary>
        /// Values fill every column of the table in declared order, so a count or order that
        /// differs from the CREATE TABLE makes the insert fail or stores values in the wrong
        /// columns.
        /// </summary>
        private static void Insert(Database db, string table, params object[] values)
        {
            var marks = String.Join(", ", Array.ConvertAll(values, value => "?"));
            var columns = String.Join(", ", db.Tables[table].Columns.Select(column => "`" + column.Name + "`"));
            using (var view = db.OpenView("INSERT INTO `" + table + "` (" + columns + ") VALUES (" + marks + ")"))
            using (var record = new Record(values))
            {
                view.Execute(record);
            }
        }

        public static void Run(string program, string arguments, string workingDirectory)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " failed: " + process.ExitCode);
                }
            }
        }

        public void Dispose()
        {
            // Errors are swallowed, so a locked or already removed folder does not fail the test
            // that disposes it.
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}

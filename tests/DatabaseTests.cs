/*
 * Checks that the typed table readers load a package built by TestPackage and resolve the links
 * between rows. The rows covered are drivers, files, components, directories, registry entries,
 * media and validation entries. It also covers property and single-value lookups on Database,
 * finding a package through MsiDatabaseQueryContext by path or by product code, and extracting
 * media cabinets into the temp folder. In every test the nested using blocks dispose the Database
 * before its package. Cabinet checks clean up in finally blocks because the extraction paths sit
 * in the shared temp folder and are named after the fixed product code.
 */
using System;
using System.IO;
using System.Linq;
using Intel.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml;
using Xunit;

namespace Intel.Deployment.Tests
{
    /// <summary>
    /// Each test builds its own package, so no state is shared between tests except the temp folder
    /// and the registry keys the product code test writes.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void TypedTables_ReadThePackageWithTheirLinks()
        {
            using (var package = new TestPackage())
            using (var db = new Database(package.Path_))
            {
                // Single throws unless the default package yields exactly one Driver row, so this
                // also checks that no extra rows are read.
                var driver = DriverTable.GetTable(db).Single();
                Assert.Equal("Driver.netdrv", driver.Id);
                Assert.True(driver.IsDeviceDriver);
                Assert.Equal("f_inf", driver.SetupFile.Id);
                Assert.Equal("netdrv.inf", driver.SetupFile.FileName);
                // The ids are sorted before comparing, so the check does not depend on the order
                // in which Files yields its rows.
                Assert.Equal(new[] { "f_inf", "f_sys" }, driver.Files.Select(file => file.Id).OrderBy(id => id));
                // RelativeFilePaths is keyed by file id and gives the file's name relative to the
                // driver, here just the bare file name.
                Assert.Equal("netdrv.sys", driver.RelativeFilePaths["f_sys"]);

                var files = FileTable.GetTable(db);
                Assert.Equal(2, files["f_inf"].Media.LastSequence);
                Assert.Equal(5, files["f_readme"].Media.LastSequence);
                Assert.Equal("readme.txt", files["f_readme"].FileName);
                Assert.Equal("DRVDIR", ComponentTable.GetTable(db)["c_drv"].Directory.Id);
                // The indexer is expected to return null for key c_none rather than throw.
                Assert.Null(ComponentTable.GetTable(db)["c_none"]);

                var directories = DirectoryTable.GetTable(db);
                // DirectoryTree's Value is the root row, and enumerating a node yields its child
                // nodes.
                Assert.Equal("TARGETDIR", directories.DirectoryTree.Value.Id);
                Assert.Equal("ProgramFilesFolder", directories.DirectoryTree.Single().Value.Id);
                // DRVDIR sits three levels below the root, and each level on the way has a single
                // child.
                Assert.Equal("DRVDIR", directories.DirectoryTree.Single().Single().Single().Value.Id);
                // Path.Combine builds the expected value with the platform separator, so the check
                // holds on any host.
                Assert.Equal(Path.Combine("Drivers", "NetDrv"), directories["DRVDIR"].GetRelativePathFrom(directories["ProgramFilesFolder"]));

                Assert.Equal(RegistryRoot.LocalMachine, RegistryTable.GetTable(db)["regSDFTracking"].Root);
                Assert.Equal(2, MediaTable.GetTable(db).Count());

                // Validation rows are looked up by a pair of table name and column name.
                var validation = ValidationTable.GetTable(db);
                Assert.Equal(2, validation.Count());
                // IdValues holds both parts of that pair in order. KeyTable and KeyColumn name the
                // table and column the File.Component_ column refers to.
                var foreignKey = validation["File", "Component_"];
                Assert.Equal(new[] { "File", "Component_" }, foreignKey.IdValues.Values);
                Assert.Equal("Component", foreignKey.KeyTable);
                Assert.Equal(1, foreignKey.KeyColumn);
                Assert.Null(foreignKey.MinValue);
                Assert.Equal(ColumnCategory.Identifier, foreignKey.Category);
                // Sequence has a numeric range of 1 to 32767 and no key column, the opposite of
                // the foreign key row above.
                var sequence = validation["File", "Sequence"];
                Assert.Equal(1, sequence.MinValue);
                Assert.Equal(32767, sequence.MaxValue);
                Assert.Null(sequence.KeyColumn);
                Assert.Equal(ColumnCategory.Unknown, sequence.Category);
                // This expects equality to compare row content, not just the row type.
                Assert.NotEqual(foreignKey, sequence);
            }
        }

        /// <summary>
        /// Loading the table throws InstallerException both when a Driver row has none of its setup
        /// fields set and when it has two set. Rows are comma-separated fields.
        /// </summary>
        [Fact]
        public void DriverRows_NeedExactlyOneSetupBehaviour()
        {
            using (var none = new TestPackage("Driver.netdrv,f_inf,c_drv,1,,,"))
            using (var db = new Database(none.Path_))
            {
                Assert.Throws<InstallerException>(() => DriverTable.GetTable(db));
            }
            using (var two = new TestPackage("Driver.netdrv,f_inf,c_drv,1,14020,128,"))
            using (var db = new Database(two.Path_))
            {
                Assert.Throws<InstallerException>(() => DriverTable.GetTable(db));
            }
        }

        /// <summary>
        /// Exercises property and value lookups, plus opening a package by file path through
        /// MsiDatabaseQueryContext.
        /// </summary>
        [Fact]
        public void PackageProperties_AndLookups()
        {
            using (var package = new TestPackage())
            {
                using (var db = new Database(package.Path_))
                {
                    Assert.Equal("Test Driver", db.GetProperty("ProductName"));
                    // A property that is absent gives null, not an empty string.
                    Assert.Null(db.GetProperty("Missing"));
                    Assert.Equal(TestPackage.ProductCode, db.GetProductCode());
                    Assert.Equal(TestPackage.UpgradeCode, db.GetUpgradeCode());
                    // The third argument is a WHERE condition with back-quoted names. A condition
                    // that matches no row gives null.
                    Assert.Equal("netdrv.sys", db.GetStringValue("File", "FileName", "`File`='f_sys'"));
                    Assert.Null(db.GetStringValue("File", "FileName", "`File`='none'"));

                    var cabinet = Path.Combine(package.Folder, "copy.cab");
                    // GetStreamValue writes the matching stream to the given file, which is then
                    // compared byte for byte with the cabinet next to the package.
                    db.GetStreamValue("_Streams", "Data", "Name='Data1.cab'", cabinet);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(package.Folder, "Data1.cab")), File.ReadAllBytes(cabinet));
                }

                // FromFilepath opens its own Database, which the caller must dispose.
                var context = MsiDatabaseQueryContext.FromFilepath(package.Path_);
                Assert.Equal(TestPackage.ProductCode, context.Database.GetProductCode());
                context.Database.Dispose();
                // A file that does not exist gives null, and so does a file that is not a readable
                // package.
                Assert.Null(MsiDatabaseQueryContext.FromFilepath(Path.Combine(package.Folder, "missing.msi")));
                Assert.Null(MsiDatabaseQueryContext.FromFilepath(Path.Combine(package.Folder, "cab", "f_inf")));
            }
        }

        /// <summary>
        /// Writes real keys under HKEY_LOCAL_MACHINE, so the product code is new on each run to
        /// avoid clashing with other keys.
        /// </summary>
        [Fact]
        public void ProductCodeLookup_ReadsTheUninstallKeys()
        {
            var productCode = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            var uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            using (var package = new TestPackage(productCode: productCode))
            {
                try
                {
                    // Before any Uninstall key exists the lookup gives null.
                    Assert.Null(MsiDatabaseQueryContext.FromProductCode(productCode));
                    // Found by a scan of every Uninstall key when the product's own key is missing.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(uninstall + "Other" + productCode))
                    {
                        key.SetValue("InstallSource", package.Folder);
                    }
                    var scanned = MsiDatabaseQueryContext.FromProductCode(productCode);
                    Assert.Equal(productCode, scanned.Database.GetProductCode());
                    scanned.Database.Dispose();
                    // The exact lookup reads only the key named by the product code, so the
                    // differently named key found by the scan does not count.
                    Assert.Null(MsiDatabaseQueryContext.FromProductCodeExact(productCode));

                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(uninstall + productCode))
                    {
                        key.SetValue("InstallSource", package.Folder);
                    }
                    var exact = MsiDatabaseQueryContext.FromProductCodeExact(productCode);
                    Assert.Equal(productCode, exact.Database.GetProductCode());
                    exact.Database.Dispose();
                    // A product code that is not a GUID gives null instead of throwing.
                    Assert.Null(MsiDatabaseQueryContext.FromProductCode("not a guid"));
                }
                finally
                {
                    // Passing false means deleting a key that was never created does not throw, so
                    // cleanup works wherever the test stopped.
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(uninstall + productCode, false);
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(uninstall + "Other" + productCode, false);
                }
            }
        }

        [Fact]
        public void MediaCabinet_ExtractsEveryFileOrChosenRows()
        {
            using (var package = new TestPackage())
            using (var db = new Database(package.Path_))
            {
                var files = FileTable.GetTable(db);
                // The cabinet is reached through the file's Media row.
                var cabinet = files["f_inf"].Media.MediaCabinet;
                // The extracted copy is named after the product code, for example the temp folder
                // joined with "{code}-Data1.cab".
                Assert.Equal(Path.Combine(Path.GetTempPath(), TestPackage.ProductCode + "-Data1.cab"), cabinet.ExtractedFullPath);
                // Removes contents left behind by an earlier run, so the single-file extraction
                // below starts from an empty folder.
                if (Directory.Exists(cabinet.ExtractedContentsFullPath))
                {
                    Directory.Delete(cabinet.ExtractedContentsFullPath, true);
                }
                try
                {
                    // Extracting one file writes only that file; the INF next to it in the same
                    // cabinet stays absent.
                    files["f_sys"].Extract();
                    Assert.Equal("driver binary", File.ReadAllText(files["f_sys"].ExtractPath));
                    Assert.False(File.Exists(files["f_inf"].ExtractPath));

                    var progress = 0;
                    // The callback counter shows that progress events are raised while all files
                    // are extracted.
                    cabinet.ExtractFiles((sender, e) => progress++);
                    Assert.True(progress > 0);
                    Assert.Equal(TestPackage.InfText, File.ReadAllText(files["f_inf"].ExtractPath));
                    Assert.Equal("read me", File.ReadAllText(files["f_readme"].ExtractPath));
                    Assert.True(File.Exists(cabinet.ExtractedFullPath));
                    // An empty row array must not throw.
                    cabinet.ExtractFiles(new Intel.Deployment.WindowsInstaller.FileRow[0]);
                }
                finally
                {
                    // Disposing the Media removes both the cabinet copy and its contents folder,
                    // as the next two asserts check.
                    files["f_sys"].Media.Dispose();
                }
                Assert.False(File.Exists(cabinet.ExtractedFullPath));
                Assert.False(Directory.Exists(cabinet.ExtractedContentsFullPath));

                // A disposed cabinet is extracted anew when its files are asked for again.
                files["f_sys"].Extract();
                Assert.Equal("driver binary", File.ReadAllText(files["f_sys"].ExtractPath));
                // This second extraction is not disposed, so its files are deleted by hand.
                File.Delete(cabinet.ExtractedFullPath);
                Directory.Delete(cabinet.ExtractedContentsFullPath, true);
            }
        }
    }
}

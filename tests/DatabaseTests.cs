using System;
using System.IO;
using System.Linq;
using Intel.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Intel.Deployment.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void TypedTables_ReadThePackageWithTheirLinks()
        {
            using (var package = new TestPackage())
            using (var db = new Database(package.Path_))
            {
                var driver = DriverTable.GetTable(db).Single();
                Assert.Equal("Driver.netdrv", driver.Id);
                Assert.True(driver.IsDeviceDriver);
                Assert.Equal("f_inf", driver.SetupFile.Id);
                Assert.Equal("netdrv.inf", driver.SetupFile.FileName);
                Assert.Equal(new[] { "f_inf", "f_sys" }, driver.Files.Select(file => file.Id).OrderBy(id => id));
                Assert.Equal("netdrv.sys", driver.RelativeFilePaths["f_sys"]);

                var files = FileTable.GetTable(db);
                Assert.Equal(2, files["f_inf"].Media.LastSequence);
                Assert.Equal(5, files["f_readme"].Media.LastSequence);
                Assert.Equal("readme.txt", files["f_readme"].FileName);
                Assert.Equal("DRVDIR", ComponentTable.GetTable(db)["c_drv"].Directory.Id);
                Assert.Null(ComponentTable.GetTable(db)["c_none"]);

                var directories = DirectoryTable.GetTable(db);
                Assert.Equal("TARGETDIR", directories.DirectoryTree.Value.Id);
                Assert.Equal("INSTALLDIR", directories.DirectoryTree.Single().Value.Id);
                Assert.Equal("DRVDIR", directories.DirectoryTree.Single().Single().Value.Id);
                Assert.Equal(Path.Combine("Drivers", "NetDrv"), directories["DRVDIR"].GetRelativePathFrom(directories["TARGETDIR"]));

                Assert.Equal(RegistryRoot.LocalMachine, RegistryTable.GetTable(db)["regSDFTracking"].Root);
                Assert.Equal(2, MediaTable.GetTable(db).Count());
            }
        }
    }
}

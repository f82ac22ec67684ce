/*
 * Runs the session helpers against sessions opened from a TestPackage with Installer.OpenPackage.
 * The installer log is routed to a temp file through MSI_STANDIN_LOG so the tests can search its
 * text. Open clears two static CustomActionProperties fields by reflection before each session,
 * then sets the given properties and mode. Sessions made through the private Session helper are
 * kept and closed in Dispose, while direct callers of Open close their own. The tests cover
 * CustomActionRunner's log markers and result mapping, and how the execution context is worked out
 * from properties. They also pass tables through CustomActionData from an immediate to a deferred
 * session and check reboot flags, bootstrapper messages, paths and request states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Intel.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using ExecutionContext = Intel.Deployment.WindowsInstaller.ExecutionContext;

namespace Intel.Deployment.Tests
{
    /// <summary>Plays custom actions in sessions of the Windows Installer stand-in.</summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// One package per test instance, disposed after all sessions are closed.
        /// </summary>
        private readonly TestPackage _Package = new TestPackage();
        /// <summary>
        /// GetTempFileName creates the empty log file that the log variable points at.
        /// </summary>
        private readonly string _Log = Path.GetTempFileName();
        private readonly List<Session> _Sessions = new List<Session>();

        public SessionTests()
        {
            // Set in the constructor so the variable is in place before any session opens.
            Environment.SetEnvironmentVariable("MSI_STANDIN_LOG", _Log);
        }

        public void Dispose()
        {
            // The log is process-wide: it must not write to a session that is gone.
            Log.Initialize(null, null);
            // Closes only the sessions made through the private Session helper.
            _Sessions.ForEach(session => session.Close());
            Environment.SetEnvironmentVariable("MSI_STANDIN_LOG", null);
            File.Delete(_Log);
            _Package.Dispose();
            // Removes a .rebootrequired file named after the product code from the temp folder, so
            // none outlasts the test.
            File.Delete(Path.Combine(Path.GetTempPath(), TestPackage.ProductCode + ".rebootrequired"));
        }

        /// <summary>
        /// A session as Windows Installer hands it to a custom action. The execution context is
        /// cached per process, as in a custom-action host, so each session starts a new one.
        /// </summary>
        public static Session Open(string package, InstallRunMode? mode = null, params string[] properties)
        {
            // Enum fields are reset to their zero value and others to null, so the next session
            // works out its context and database path afresh.
            foreach (var name in new[] { "_ExecutionContext", "_DatabasePath" })
            {
                var field = typeof(CustomActionProperties).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                field.SetValue(null, field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, 0) : null);
            }
            var session = Installer.OpenPackage(package, true);
            // Properties come as name and value pairs; a trailing name without a value is ignored
            // because the loop needs i + 1 in range.
            for (int i = 0; i + 1 < properties.Length; i += 2)
            {
                session[properties[i]] = properties[i + 1];
            }
            // The mode is set after the properties, for example Scheduled to make a deferred
            // session.
            if (mode.HasValue)
            {
                session.SetMode(mode.Value, true);
            }
            return session;
        }

        private Session Session(InstallRunMode? mode = null, params string[] properties)
        {
            var session = Open(_Package.Path_, mode, properties);
            _Sessions.Add(session);
            return session;
        }

        /// <summary>
        /// Reads the whole log each time, so assertions match text from every earlier call in the
        /// test.
        /// </summary>
        private string LogText => File.ReadAllText(_Log);

        [Fact]
        public void CustomActionRunner_MarksTheLogAndMapsResults()
        {
            var session = Session();
            var cleanups = 0;

            // An action that returns nothing maps to Success, and the runner logs Begin and
            // Complete markers around it.
            Assert.Equal(ActionResult.Success, CustomActionRunner.RunCustomAction(session, "Worker", () => { }));
            Assert.Contains("Info:  ** Worker ** ----------> Action Begin", LogText);
            Assert.Contains(" ** Worker ** ----------> Action Complete", LogText);

            // A throwing action maps to Failure. The cleanup runs once, and its own exception is
            // logged as a cleanup failure, not thrown.
            Assert.Equal(ActionResult.Failure, CustomActionRunner.RunCustomAction(session, "Thrower", () => throw new InvalidOperationException("broken"), () => { cleanups++; throw new IOException(); }));
            Assert.Contains(" ** Thrower ** ----------> Action Fail", LogText);
            Assert.Contains(" ** Thrower ** ----------> Cleanup Action Fail", LogText);
            Assert.Equal(1, cleanups);

            // InstallCanceledException maps to UserExit.
            Assert.Equal(ActionResult.UserExit, CustomActionRunner.RunCustomAction(session, "Canceller", (Action<Session>)(s => throw new InstallCanceledException())));
            Assert.Contains(" ** Canceller ** ----------> Action Cancelled", LogText);

            // A returned result is passed through, and cleanups stays at 1, so the cleanup did not
            // run for this action.
            Assert.Equal(ActionResult.SkipRemainingActions, CustomActionRunner.RunCustomAction(session, "Skipper", () => ActionResult.SkipRemainingActions, () => cleanups++));
            Assert.Equal(1, cleanups);

            // With a null name the log marker uses the calling test method's name.
            Assert.Equal(ActionResult.Success, new CustomActionRunner(session, null).Run(s => { }));
            Assert.Contains(" ** CustomActionRunner_MarksTheLogAndMapsResults ** ----------> Action Begin", LogText);
        }

        /// <summary>
        /// Each row gives the expected action, then property name and value pairs. For example,
        /// REMOVE set to "all" in lower case still counts as Uninstall, while REMOVE set to a
        /// feature name counts as Modify.
        /// </summary>
        [Theory]
        [InlineData(ExecutionContext.Install)]
        [InlineData(ExecutionContext.UpgradeInstall, "PRODUCT_IS_UPGRADE", "1")]
        [InlineData(ExecutionContext.UpgradeUninstall, "Installed", "1", "REMOVE", "ALL", "UPGRADINGPRODUCTCODE", "{5D3E5A2B-0000-4000-8000-000000000001}")]
        [InlineData(ExecutionContext.Uninstall, "Installed", "1", "REMOVE", "all")]
        [InlineData(ExecutionContext.Modify, "Installed", "1", "REMOVE", "Feature")]
        [InlineData(ExecutionContext.Repair, "Installed", "1", "REINSTALL", "ALL")]
        public void ExecutionContext_OfAnImmediateAction(ExecutionContext action, params string[] properties)
        {
            var context = Session(null, properties).GetExecutionContext();
            // No mode is set, so every case is the immediate sequence.
            Assert.Equal(ExecutionContext.Immediate, context.GetSequence());
            Assert.Equal(action, context.GetAction());
        }

        [Fact]
        public void CustomActionData_CarriesTablesAndContextToTheDeferredAction()
        {
            // The Greeting value holds [ProductName], which GetProperty expands to "Test Driver
            // says hi".
            var immediate = Session(null, "PRODUCT_IS_UPGRADE", "1", "WIX_UPGRADE_DETECTED", "{5D3E5A2B-0000-4000-8000-000000000001}", "Greeting", "[ProductName] says hi");
            var drivers = DriverTable.GetTable(immediate);
            Assert.Equal("Test Driver says hi", immediate.GetProperty("Greeting"));
            // The driver tables and the extra pair are written into the property named
            // InstallDrivers.
            immediate.AppendCustomActionData("InstallDrivers", drivers, new[] { new KeyValuePair<string, string>("Extra", "42") });
            immediate.AppendCustomActionData("Plain");
            var data = new CustomActionData(immediate["InstallDrivers"]);
            Assert.Equal("UpgradeInstall", data["ExecutionContextAction"]);
            // Keys are the row type and id joined by an underscore. The driver, its file and
            // Registry.netdrv are included, but regOther is not.
            Assert.Contains("DriverRow_Driver.netdrv", data.Keys);
            Assert.Contains("FileRow_f_inf", data.Keys);
            Assert.Contains("RegistryRow_Registry.netdrv", data.Keys);
            Assert.DoesNotContain("RegistryRow_regOther", data.Keys);
            // Appending with no tables carries no driver rows.
            Assert.DoesNotContain("DriverRow_Driver.netdrv", new CustomActionData(immediate["Plain"]).Keys);

            // The deferred session gets the serialized data as its CustomActionData property plus
            // a UserSID, and the Scheduled mode marks it deferred.
            var deferred = Session(InstallRunMode.Scheduled, "CustomActionData", immediate["InstallDrivers"], "UserSID", "S-1-5-18");
            var context = deferred.GetExecutionContext();
            Assert.Equal(ExecutionContext.Deferred, context.GetSequence());
            Assert.Equal(ExecutionContext.UpgradeInstall, context.GetAction());
            // Tables in the deferred session are rebuilt from the carried data, including target
            // paths and registry keys.
            var driver = DriverTable.GetTable(deferred).Single();
            Assert.Equal("Driver.netdrv", driver.Id);
            Assert.Equal(driver.SetupFilePath, FileTable.GetTable(deferred)["f_inf"].TargetPath);
            Assert.Equal(@"Software\Test\SDF\Drivers\netdrv", RegistryTable.GetTable(deferred)["Registry.netdrv"].Key);
            Assert.Equal("42", deferred.GetProperty("Extra"));
            Assert.Equal("S-1-5-18", deferred.GetProperty("UserSID"));
            // The product code arrives in lower case without braces, and ProductName is not
            // carried at all.
            Assert.Equal(TestPackage.ProductCode.ToLowerInvariant().Trim('{', '}'), deferred.GetProperty("ProductCode"));
            Assert.Null(deferred.GetProperty("ProductName"));
            // Appending data is not available in a deferred session.
            Assert.Throws<NotImplementedException>(() => deferred.AppendCustomActionData("Again"));

            // Data kept from a session that has closed still reads, and such tables stay out of the cache.
            var kept = new MsiDatabaseQueryContext(deferred);
            deferred.Close();
            // Reads the private static table cache by reflection to check that looking up tables
            // from a closed session does not add to it.
            var cache = (System.Collections.IList)typeof(MsiDatabaseTable<RegistryRow>).GetField("_SingletonTables", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var cached = cache.Count;
            Assert.NotNull(RegistryTable.GetTable(kept)["Registry.netdrv"]);
            Assert.NotNull(RegistryTable.GetTable(kept)["Registry.netdrv"]);
            Assert.Equal(cached, cache.Count);
        }

        [Fact]
        public void Reboot_IsIndicatedForEachSequence()
        {
            var immediate = Session();
            immediate.IndicateRebootRequired();
            // In the immediate sequence the reboot is requested through the RebootAtEnd mode, and
            // IsRebootRequired stays false.
            Assert.True(immediate.GetMode(InstallRunMode.RebootAtEnd));
            Assert.False(immediate.IsRebootRequired());

            var deferred = Session(InstallRunMode.Scheduled);
            deferred.IndicateRebootRequired();
            // In a deferred session the indicator reads true until it is cleared.
            Assert.True(deferred.IsRebootRequired());
            deferred.ClearRebootRequiredIndicator();
            Assert.False(deferred.IsRebootRequired());

            Session(InstallRunMode.Rollback).IndicateRebootRequired();
            // A rollback session logs a warning instead.
            Assert.Contains("Warning: 1: SDP_CustomActionInfo 2: 3010 ", LogText);
        }

        [Fact]
        public void BootstrapperMessages_ReachTheSession()
        {
            var session = Session();
            // Info messages are logged as warnings, and error messages as errors with a numeric or
            // text payload.
            session.PassInfoMessageToBootstrapper("restart later");
            session.PassErrorMessageToBootstrapper(1603);
            session.PassErrorMessageToBootstrapper("no device");
            Assert.Contains("Warning: 1: SDP_CustomActionInfo 2: restart later ", LogText);
            Assert.Contains("Error: 1: SDP_CustomActionError 2: 1603 ", LogText);
            Assert.Contains("Error: 1: SDP_CustomActionError 2: no device ", LogText);
        }

        [Fact]
        public void PathsAndStates_FollowTheSession()
        {
            var target = Path.Combine(_Package.Folder, "target");
            // WIX_UPGRADE_DETECTED holds a list separated by semicolons with a blank entry, and
            // WINDOWHANDLE holds a decimal handle value.
            var session = Session(null, "ProgramFilesFolder", target, "FEATURESET", "nda", "WIX_UPGRADE_DETECTED", "{A};  ;{B}", "WINDOWHANDLE", "4660");
            Assert.Equal(_Package.Path_, session.GetDatabasePath());
            Assert.Equal(_Package.Folder, session.GetDatabaseDirectory());
            // Temporary storage is the temp folder joined with the product code.
            Assert.Equal(Path.Combine(Path.GetTempPath(), TestPackage.ProductCode), session.GetTemporaryStoragePath());
            Assert.True(session.IsNDAFeatureSetAvailable());
            // The blank entry is dropped from the list.
            Assert.Equal(new[] { "{A}", "{B}" }, session.GetProductsBeingUpgraded());
            Assert.True(session.EvaluateConditionSafe("NOT (Installed OR REMOVE) AND FEATURESET<>\"x\"", false));
            // A malformed condition gives back the supplied fallback, true here, instead of
            // throwing.
            Assert.True(session.EvaluateConditionSafe("((", true));

            var directories = DirectoryTable.GetTable(session);
            var drvdir = directories["DRVDIR"];
            // Directory target paths end with a separator, and TryCreate makes the folder on disk.
            Assert.Equal(Path.Combine(target, "Drivers", "NetDrv") + Path.DirectorySeparatorChar, drvdir.TargetPath);
            Assert.True(drvdir.TryCreate());
            Assert.True(Directory.Exists(drvdir.TargetPath));
            Assert.Equal(Path.Combine(drvdir.TargetPath, "netdrv.inf"), FileTable.GetTable(session)["f_inf"].TargetPath);
            // Setting a directory's TargetPath writes through to the session.
            directories["INSTALLDIR"].TargetPath = Path.Combine(_Package.Folder, "moved");
            Assert.StartsWith(Path.Combine(_Package.Folder, "moved"), session.GetTargetPath("INSTALLDIR"));

            var components = ComponentTable.GetTable(session);
            var driver = DriverTable.GetTable(session).Single();
            driver.SetupFile.Extract();
            // The WINDOWHANDLE value 4660 becomes the setup's window handle.
            Assert.Equal(new IntPtr(4660), Assert.IsType<Intel.Tools.DeviceManager.DeviceDriverSetup>(driver.Setup).WindowHandle);
            driver.SetupFile.Media.MediaCabinet.Dispose();
            // Nothing is requested before a request state is set. Setting Local recursively on the
            // component then requests install only.
            Assert.False(driver.IsInstallRequested);
            components["c_drv"].SetRequestStateRecursively(InstallState.Local);
            Assert.True(components["c_drv"].IsInstallRequested);
            Assert.False(components["c_drv"].IsRepairRequested);
            Assert.False(components["c_drv"].IsUninstallRequested);
        }

        /// <summary>
        /// Each row gives the driver behaviour value, the action, and whether install and uninstall
        /// are expected to be requested. The value "1" allows requests, while each longer value
        /// suppresses them for its action.
        /// </summary>
        [Theory]
        [InlineData("1", ExecutionContext.Install, true, false)]
        [InlineData("100001", ExecutionContext.Install, false, false)]
        [InlineData("1", ExecutionContext.Uninstall, false, true)]
        [InlineData("1000001", ExecutionContext.Uninstall, false, false)]
        [InlineData("1", ExecutionContext.Repair, true, false)]
        [InlineData("1000000001", ExecutionContext.Repair, false, false)]
        public void DriverRequests_FollowActionAndBehaviour(string behavior, ExecutionContext action, bool install, bool uninstall)
        {
            using (var package = new TestPackage("Driver.netdrv,f_inf,c_drv," + behavior + ",14020,,"))
            {
                // Installed is empty only for a fresh install.
                var installed = action == ExecutionContext.Install ? "" : "1";
                // REMOVE and REINSTALL are set to ALL only for their own action and left empty
                // otherwise.
                var session = Open(package.Path_, null, "Installed", installed, "REMOVE", action == ExecutionContext.Uninstall ? "ALL" : "", "REINSTALL", action == ExecutionContext.Repair ? "ALL" : "");
                try
                {
                    Assert.Equal(action, session.GetExecutionContext().GetAction());
                    var driver = DriverTable.GetTable(session).Single();
                    // Absent is requested for uninstall and Local for every other action.
                    driver.SetRequestState(action == ExecutionContext.Uninstall ? InstallState.Absent : InstallState.Local);
                    Assert.Equal(install, driver.IsInstallRequested);
                    Assert.Equal(uninstall, driver.IsUninstallRequested);
                }
                finally
                {
                    session.Close();
                }
            }
        }
    }
}

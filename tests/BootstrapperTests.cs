/*
 * Tests the bootstrapper logic that needs no WPF: how each SDP action maps to an engine launch
 * action, a behaviour and the phases it runs, how setup switches are read into settings, how a MUP
 * mapping variable is split into OS fields, and how resource strings expand {#name} tokens and
 * pick culture-specific files. The resource test adds a manager to ResourceStrings and writes
 * files beside the assembly, so it changes state that later lookups in the process see.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Threading;
using Intel.Deployment.Bootstrapper;
using Intel.Tools.DeviceManager;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Intel.Deployment.Tests
{
    /// <summary>Part 001's code that runs without WPF.</summary>
    public class BootstrapperTests
    {
        /// <summary>
        /// Each row pairs an action with the launch action it maps to and its behaviour; the rows
        /// with LaunchAction.Unknown share that value, so they have no single action to map back
        /// to.
        /// </summary>
        [Theory]
        [InlineData(SDPAction.Install, LaunchAction.Install, SDPActionBehavior.InstallBehavior)]
        [InlineData(SDPAction.Modify, LaunchAction.Modify, SDPActionBehavior.ModifyBehavior)]
        [InlineData(SDPAction.Repair, LaunchAction.Repair, SDPActionBehavior.RepairBehavior)]
        [InlineData(SDPAction.Uninstall, LaunchAction.Uninstall, SDPActionBehavior.UninstallBehavior)]
        [InlineData(SDPAction.ExtractMup, LaunchAction.Unknown, SDPActionBehavior.ExtractMupBehavior)]
        [InlineData(SDPAction.NoInstall, LaunchAction.Unknown, SDPActionBehavior.NoInstallBehavior)]
        [InlineData(SDPAction.About, LaunchAction.Unknown, SDPActionBehavior.AboutBehavior)]
        [InlineData(SDPAction.Help, LaunchAction.Help, SDPActionBehavior.HelpBehavior)]
        public void SDPAction_EncodesLaunchActionAndBehaviour(SDPAction action, LaunchAction launchAction, SDPActionBehavior behavior)
        {
            Assert.Equal(launchAction, action.ToLaunchAction());
            Assert.Equal(behavior, action.GetBehavior());
            // The phase checks must agree with the Detect and Apply flags of the action's
            // behaviour, for every action in the rows.
            Assert.Equal(action.HasBehavior(SDPActionBehavior.Detect), action.IsDetectPhaseRequired());
            Assert.Equal(action.HasBehavior(SDPActionBehavior.Apply), action.IsApplyPhaseRequired());
            // The round trip is checked only where the launch action is one the engine knows, as
            // Unknown stands for several actions.
            if (launchAction != LaunchAction.Unknown)
            {
                Assert.Equal(action, launchAction.ToSDPAction());
            }
        }

        [Fact]
        public void SDPAction_PhasesAndUpgradeUninstall()
        {
            // Repair counts as a sidegrade and Install does not; ExtractInf runs an extract phase
            // with no detect phase.
            Assert.True(SDPAction.Install.IsPlanPhaseRequired() && SDPAction.Install.ConfirmCompletion());
            Assert.False(SDPAction.Install.IsSidegradeAction());
            Assert.True(SDPAction.Repair.IsSidegradeAction());
            Assert.True(SDPAction.ExtractInf.IsExtractPhaseRequired());
            Assert.False(SDPAction.ExtractInf.IsDetectPhaseRequired());
            Assert.False(SDPAction.About.IsPlanPhaseRequired());
            Assert.False(SDPAction.Unknown.IsDetectPhaseRequired());
            // Layout has no SDP action, so it maps to Unknown.
            Assert.Equal(SDPAction.Unknown, LaunchAction.Layout.ToSDPAction());

            // Command is a struct in the WiX bootstrapper library, so FieldInfo.SetValue must work
            // on a boxed copy; the command is held as object and unboxed afterwards, otherwise the
            // change would be lost on a temporary copy.
            object upgrade = new Command();
            typeof(Command).GetField("relation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(upgrade, RelationType.Upgrade);
            // Only an Uninstall whose command's relation is Upgrade counts; a default command, or
            // the same command with Install, gives false.
            Assert.True(SDPAction.Uninstall.IsUninstallInTheContextOfAnUpgrade((Command)upgrade));
            Assert.False(SDPAction.Uninstall.IsUninstallInTheContextOfAnUpgrade(new Command()));
            Assert.False(SDPAction.Install.IsUninstallInTheContextOfAnUpgrade((Command)upgrade));
        }

        [Fact]
        public void CommandSettings_ReadsTheSetupSwitches()
        {
            // One settings object is reused, and each later ReadSwitches call sets a new action
            // over the one read before.
            var settings = new CommandSettings();
            // Switches are taken with a slash or a dash and in any case; the words after /Extract
            // and /culture are their values, and the stray word after /mup doesn't stop /culture
            // from being read.
            settings.ReadSwitches(new[] { "/Extract", "drivers", "-forcedowngrade", "/mup", "unknown", "/culture", "de-DE" });
            Assert.Equal(SDPAction.Extract, settings.Action);
            // A relative extract folder such as "drivers" is resolved against the current
            // directory.
            Assert.Equal(Path.GetFullPath("drivers"), settings.ExtractPath);
            Assert.True(settings.ForceDowngrade);
            Assert.True(settings.MupBehavior);
            Assert.Equal("de-DE", settings.Culture.Name);

            settings.ReadSwitches(new[] { "-extractinf", "infs" });
            Assert.Equal(SDPAction.ExtractInf, settings.Action);
            settings.ReadSwitches(new[] { "/?" });
            Assert.Equal(SDPAction.Help, settings.Action);
            settings.ReadSwitches(new[] { "/NoInstall" });
            Assert.Equal(SDPAction.NoInstall, settings.Action);
            // Unlike /Extract above, /extractmup with nothing after it must throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => settings.ReadSwitches(new[] { "/extractmup" }));
        }

        [Fact]
        public void MupMapping_ParsesSixFields()
        {
            // Six semicolon-separated fields, each trimmed: NT flag, architecture, OS version,
            // product type, then two parts joined with a dash into the OS folder, here
            // "win10-x64".
            var mapping = MupMapping.FromMupMappingVariable(" NT ; amd64 ; 10.0 ; 1 ; win10 ; x64 ");
            Assert.True(mapping.OSNT);
            Assert.Equal("amd64", mapping.OSArchitecture);
            Assert.Equal(new Version(10, 0), mapping.OSVersion);
            Assert.Equal(OSProductType.Workstation, mapping.OSProductType);
            Assert.Equal("win10-x64", mapping.OSFolder);
            // The product type may be a name as well as a number, and a first field other than NT,
            // such as "9x", gives OSNT false even with an empty product type.
            Assert.Equal(OSProductType.Server, MupMapping.FromMupMappingVariable("nt;x86;6.1;server;srv;x86").OSProductType);
            Assert.False(MupMapping.FromMupMappingVariable("9x;x86;4.0;;w98;x").OSNT);

            // Five fields, an empty architecture, an unparsable version or empty folder parts each
            // throw; Assert.Throws<Exception> demands the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => MupMapping.FromMupMappingVariable("NT;amd64;10.0;1;win10"));
            Assert.Throws<Exception>(() => MupMapping.FromMupMappingVariable("NT;;10.0;1;win10;x64"));
            Assert.Throws<Exception>(() => MupMapping.FromMupMappingVariable("NT;amd64;ten;1;win10;x64"));
            Assert.Throws<Exception>(() => MupMapping.FromMupMappingVariable("NT;amd64;10.0;1;;"));
        }

        /// <summary>
        /// Answers from a dictionary and gives null for any name it lacks.
        /// </summary>
        private class TestStrings : ResourceManager
        {
            private readonly Dictionary<string, string> _Strings;
            public TestStrings(Dictionary<string, string> strings) { _Strings = strings; }
            public override string GetString(string name) => _Strings.TryGetValue(name, out var value) ? value : null;
        }

        [Fact]
        public void ResourceStrings_ManagersExpansionAndLocalizedFiles()
        {
            // Read before the test manager is added; that manager's own ProductName is the one the
            // greeting below expands to.
            Assert.Equal("Next", ResourceStrings.GetString("Button_Next"));
            Assert.Equal("Intel Driver", ResourceStrings.GetString("ProductName"));

            ResourceStrings.AddResourceManager(new TestStrings(new Dictionary<string, string>
            {
                { "ProductName", "Test Product {#Edition}" },
                { "Edition", "Pro" },
                { "Greeting", "Welcome. This will install {#ProductName} on your computer." },
                { "LoopA", "a {#LoopB}" },
                { "LoopB", "b {#LoopA}" },
            }));
            // Tokens expand recursively: Greeting takes ProductName, which takes Edition, giving
            // "Test Product Pro".
            Assert.Equal("Welcome. This will install Test Product Pro on your computer.", ResourceStrings.GetString("Greeting"));
            // LoopA and LoopB name each other, so expansion could never finish; the lookup must
            // give null instead of recursing without end.
            Assert.Null(ResourceStrings.GetString("LoopA"));

            // File names are looked up beside the assembly, with a culture subfolder checked
            // first; the test writes a plain copy and one under "de".
            var folder = Path.GetDirectoryName(typeof(ResourceStrings).Assembly.Location);
            File.WriteAllText(Path.Combine(folder, "notes-test.txt"), "plain");
            Directory.CreateDirectory(Path.Combine(folder, "de"));
            File.WriteAllText(Path.Combine(folder, "de", "notes-test.txt"), "deutsch");
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Under de-DE the copy in the "de" subfolder is read; under fr-FR, with no
                // matching subfolder, the plain copy is.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("deutsch", ResourceStrings.GetString("notes-test.txt"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal("plain", ResourceStrings.GetString("notes-test.txt"));
            }
            finally
            {
                // The UI culture is restored and the files removed in finally, so a failed
                // assertion leaves neither the culture nor the files behind for later tests.
                Thread.CurrentThread.CurrentUICulture = culture;
                File.Delete(Path.Combine(folder, "notes-test.txt"));
                Directory.Delete(Path.Combine(folder, "de"), true);
            }
        }
    }
}

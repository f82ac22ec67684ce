/*
 * Tests for three setup-behaviour types, each of which is built from a record-field string and
 * formats back with ToRecordField. Each test checks values in both directions, from a constructed
 * object to text and from text back to properties. Beside the round trips, the tests pin the
 * defaults of a fresh object and what each parser does with non-numeric input: two throw
 * FormatException and one falls back to a default mode.
 */
using System;
using Intel.Deployment.WindowsInstaller;
using Intel.Tools.DeviceManager;
using Xunit;

namespace Intel.Deployment.Tests
{
    public class SetupBehaviorTests
    {
        /// <summary>
        /// Every field is set to a chosen value, so a field that is dropped or misplaced on either
        /// side of the round trip makes one of the assertions below fail.
        /// </summary>
        [Fact]
        public void CustomSetupBehavior_RoundTripsEveryField()
        {
            var behavior = new CustomSetupBehavior
            {
                Vital = true,
                InstallSequence = 0x12,
                UninstallSequence = 0x34,
                InstallAction = InstallActionBehavior.None,
                UninstallAction = UninstallActionBehavior.None,
                UpgradeInstallAction = UpgradeInstallActionBehavior.UninstallOldThenInstall,
                UpgradeUninstallAction = UpgradeUninstallActionBehavior.None,
                RepairAction = RepairActionBehavior.None,
                Reporting = ReportingBehavior.NoReportingToLog,
            };

            // This parses the exact text the object formats, so the formatter and the parser are
            // checked against each other.
            var parsed = new CustomSetupBehavior(behavior.ToRecordField());

            // This pins the exact text, so any change to the record layout fails here even if
            // parsing and formatting still agree with each other.
            Assert.Equal("21121134121", behavior.ToRecordField());
            Assert.True(parsed.Vital);
            Assert.Equal(0x12, parsed.InstallSequence);
            Assert.Equal(0x34, parsed.UninstallSequence);
            Assert.Equal(InstallActionBehavior.None, parsed.InstallAction);
            Assert.Equal(UninstallActionBehavior.None, parsed.UninstallAction);
            Assert.Equal(UpgradeInstallActionBehavior.UninstallOldThenInstall, parsed.UpgradeInstallAction);
            Assert.Equal(UpgradeUninstallActionBehavior.None, parsed.UpgradeUninstallAction);
            Assert.Equal(RepairActionBehavior.None, parsed.RepairAction);
            Assert.Equal(ReportingBehavior.NoReportingToLog, parsed.Reporting);
        }

        [Fact]
        public void CustomSetupBehavior_DefaultsAndBadInput()
        {
            // A parameterless construction gives the defaults below: vital, Install and ReportAll.
            var defaults = new CustomSetupBehavior();
            Assert.True(defaults.Vital);
            Assert.Equal(InstallActionBehavior.Install, defaults.InstallAction);
            Assert.Equal(ReportingBehavior.ReportAll, defaults.Reporting);
            // The defaults format to the single-character text "1".
            Assert.Equal("1", defaults.ToRecordField());

            // Only bit 0 makes a behaviour vital.
            Assert.False(new CustomSetupBehavior("2").Vital);
            // Non-numeric text throws FormatException and does not fall back to defaults, unlike
            // InfSectionSetupBehavior below.
            Assert.Throws<FormatException>(() => new CustomSetupBehavior("vital"));
        }

        [Fact]
        public void DeviceDriverSetupBehavior_ParsesFormatsAndForces()
        {
            var defaults = new DeviceDriverSetupBehavior();
            Assert.False(defaults.PreferDifx);
            // The default flag values are compared as whole values, so an extra or missing bit
            // fails the test.
            Assert.Equal((DiInstallDriverFlags)0x2, defaults.SetupDiFlags);
            Assert.Equal(DriverPackageInstallFlags.Force | (DriverPackageInstallFlags)0x10, defaults.DifxFlags);
            Assert.Equal("14020", defaults.ToRecordField());

            // This text turns on PreferDifx and selects the three enum values asserted next, and
            // it must format back unchanged.
            var parsed = new DeviceDriverSetupBehavior("21100001");
            Assert.True(parsed.PreferDifx);
            Assert.Equal(DeviceDriverSetupBehavior.InstallBehavior.OnlyIfHardwareMatches, parsed.Install);
            Assert.Equal(DeviceDriverSetupBehavior.HardwareMatchBehavior.RequiredOnFirstInstall, parsed.HardwareMatch);
            Assert.Equal(DeviceDriverSetupBehavior.VirtualDeviceBehavior.Remove, parsed.VirtualDevice);
            Assert.Equal("21100001", parsed.ToRecordField());

            // With Force set, each flag property equals exactly its Force value, so the other
            // default bits shown above are no longer present.
            parsed.Force = true;
            Assert.Equal(DiInstallDriverFlags.Force, parsed.SetupDiFlags);
            Assert.Equal(DriverPackageInstallFlags.Force, parsed.DifxFlags);
            // After Force is cleared again, the record text is the same as the parsed text.
            parsed.Force = false;
            Assert.Equal("21100001", parsed.ToRecordField());

            Assert.Throws<FormatException>(() => new DeviceDriverSetupBehavior("x"));
        }

        [Fact]
        public void InfSectionSetupBehavior_ParsesPartsAndTrimsFormat()
        {
            var defaults = new InfSectionSetupBehavior();
            // The defaults format as the default mode 128 followed by DefaultInstall and
            // DefaultUninstall.
            Assert.Equal("128|DefaultInstall|DefaultUninstall", defaults.ToRecordField());

            // Text with only two parts leaves UninstallSection null, and formatting gives back the
            // same two parts without an empty trailing one.
            var parsed = new InfSectionSetupBehavior("4|Install.NT");
            Assert.Equal(4, parsed.Mode);
            Assert.Equal("Install.NT", parsed.InstallSection);
            Assert.Null(parsed.UninstallSection);
            Assert.Equal("4|Install.NT", parsed.ToRecordField());

            // A mode that does not parse as a number falls back to DefaultMode and does not throw,
            // while the empty install part is kept as an empty slot when formatting.
            var badMode = new InfSectionSetupBehavior("fast||Remove");
            Assert.Equal(InfSectionSetupBehavior.DefaultMode, badMode.Mode);
            Assert.Equal("Remove", badMode.UninstallSection);
            Assert.Equal("128||Remove", badMode.ToRecordField());
        }
    }
}

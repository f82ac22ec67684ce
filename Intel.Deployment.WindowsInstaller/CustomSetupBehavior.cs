/*
 * Packs a set of setup behavior settings into one 64-bit mask and unpacks them again, so they can
 * be stored as a hexadecimal string in a record field. Bit 0 is the vital flag, and bits 4 to 11
 * and 12 to 19 hold the install and uninstall sequence numbers. Six 4-bit groups from bit 20 to
 * bit 43 hold the behavior enums. The constructors decode a mask or hex string into settable
 * properties, and ToBitmask and ToRecordField encode them back.
 */
using System;

namespace Intel.Deployment.WindowsInstaller
{
    public class CustomSetupBehavior
    {
        /// <summary>
        /// Only the vital bit is set, so a default instance is vital, with both sequences 0 and
        /// every enum property holding 0.
        /// </summary>
        private const ulong DefaultBitmask = 1;

        public CustomSetupBehavior() : this(DefaultBitmask) { }
        /// <summary>
        /// Parses the field as hexadecimal; for example "1011" gives mask 0x1011, which decodes to
        /// Vital true, InstallSequence 1 and UninstallSequence 1.
        /// </summary>
        public CustomSetupBehavior(string recordField) : this(Convert.ToUInt64(recordField, 16)) { }

        public CustomSetupBehavior(ulong bitmask)
        {
            Vital                = 1 == (bitmask & (1 << 0));
            // Example: mask 0x2A50 gives InstallSequence (0x2A50 & 0xFF0) >> 4 = 0xA5,
            // UninstallSequence (0x2A50 & 0xFF000) >> 12 = 0x2, and Vital false; bits 1 to 3 are
            // never read.
            InstallSequence      = (byte)((bitmask & (0xFF <<  4)) >>  4);
            UninstallSequence    = (byte)((bitmask & (0xFF << 12)) >> 12);
            // Enum groups are masked but not shifted down, so each enum value carries its bits at
            // their mask position. The masks from bit 28 up use ulong, since an int mask there
            // would turn negative or wrap its shift count.
            InstallAction        = (InstallActionBehavior)       (bitmask & (0xF << 20));
            UninstallAction      = (UninstallActionBehavior)     (bitmask & (0xF << 24));
            UpgradeInstallAction = (UpgradeInstallActionBehavior)(bitmask & (0xFUL << 28));
            UpgradeUninstallAction=(UpgradeUninstallActionBehavior)(bitmask&(0xFUL << 32));
            RepairAction         = (RepairActionBehavior)        (bitmask & (0xFUL << 36));
            Reporting            = (ReportingBehavior)           (bitmask & (0xFUL << 40));
        }

        public bool Vital { get; set; }
        public byte InstallSequence { get; set; }
        public byte UninstallSequence { get; set; }
        public InstallActionBehavior InstallAction { get; set; }
        public UninstallActionBehavior UninstallAction { get; set; }
        public UpgradeInstallActionBehavior UpgradeInstallAction { get; set; }
        public UpgradeUninstallActionBehavior UpgradeUninstallAction { get; set; }
        public RepairActionBehavior RepairAction { get; set; }
        public ReportingBehavior Reporting { get; set; }

        public ulong ToBitmask()
        {
            return
                   Convert.ToUInt64(Vital)              |
                   Convert.ToUInt64(InstallSequence)    << 4 |
                   Convert.ToUInt64(UninstallSequence)  << 12 |
                   _Enum.Normalize(InstallAction)  |
                   _Enum.Normalize(UninstallAction)|
                   _Enum.Normalize(UpgradeInstallAction)|
                   _Enum.Normalize(UpgradeUninstallAction)|
                   _Enum.Normalize(RepairAction)   |
                   _Enum.Normalize(Reporting)      ;
        }

        public string ToRecordField()
        {
            // Uppercase hex without leading zeros; the default instance gives "1", which the
            // string constructor parses back.
            return ToBitmask().ToString("X");
        }
    }
}

/*
 * Defines the action and error vocabulary of the bootstrapper. Each SDPAction value packs a WiX
 * LaunchAction into its low four bits and an SDPActionBehavior mask above them, and
 * SDPActionExtensions unpacks both so callers can ask which phases (detect, plan, apply, extract)
 * and which UI an action needs. ToSDPAction maps the launch action Burn reports back to an
 * SDPAction. IsDetectPhaseDelayed and IsUninstallInTheContextOfAnUpgrade combine an action with
 * bundle, command-line or relation state. SDPError holds numeric error codes offset from 20000.
 */
using System;

using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    internal enum ExtractSource
    {
        Unsupported,
        UXPayload,
        ExePackage,
        MsiPackage
    }

    public interface IExtractableBootstrapperApplication : IBootstrapperApplication
    {
        Result OnExtractBegin();
        Result OnExtractProgress(int progressPercentage);
        void OnExtractComplete(int status);
    }

    public static class SDPError
    {
        public const string ResourceIdErrorMessageIndicator = "ErrorMessage_";

        /// <summary>
        /// Every code below is ErrorBase plus a small offset, from 20001 to 20011, declared out of
        /// numeric order; offset 6 has no constant.
        /// </summary>
        public const int ErrorBase = 20000;

        public const int RebootPending = ErrorBase + 1;
        public const int InvalidOperatingSystem = ErrorBase + 2;
        [Obsolete("This error is no longer valid, since this installer is capable of installing the .Net Framework.", true)]
        public const int InvalidDotNetVersion = ErrorBase + 3;
        public const int NoDeviceMatch = ErrorBase + 4;

        public const int Extract = ErrorBase + 7;

        public const int BadPath = ErrorBase + 9;

        public const int DowngradeRefused = ErrorBase+5;
        public const int DowngradeDetected = ErrorBase + 8;
        public const int InvalidBuildConfig = ErrorBase + 10;

        public const int NetworkError = ErrorBase +11;

    }

    public enum SDPAction
    {
        Unknown = 0,

        /// <summary>
        /// Worked example: 373 is 0x175, so the launch nibble is 5 and 373 &gt;&gt; 4 is 0x17 =
        /// Detect | Plan | Apply | ConfirmCompletion, which is InstallBehavior.
        /// </summary>
        Install = 373,
        Modify = 73078,
        /// <summary>
        /// Repair (0x21177) and Uninstall (0x31173) share behavior bits 0x117; only their launch
        /// nibbles (7 and 3) and the bits above 0xFFFF differ, and GetBehavior masks those high
        /// bits away.
        /// </summary>
        Repair = 135543,
        Uninstall = 201075,

        // Not Install actions
        Extract = 1048960,
        /// <summary>
        /// Extract, ExtractInf and ExtractMup (0x100180, 0x200180, 0x400180) all have launch nibble
        /// 0 and behavior Extract | ConfirmCompletion, differing only in bits 20 to 22.
        /// </summary>
        ExtractInf = 2097536,
        ExtractMup = 4194688,

        NoInstall = 16780816,
        About = 33558032,

        /// <summary>
        /// 0x7FFF0E01: launch nibble 1, and GetBehavior keeps only 0x0E0 = HelpBehavior, dropping
        /// the 0x7FFF high bits.
        /// </summary>
        Help = 2147421697
    }

    [Flags]
    public enum SDPActionBehavior
    {
        // SDP Behavior Objectives
        None = 0,
        Detect = 1,
        Plan = 2,
        Apply = 4,
        Extract = 8,
        ConfirmCompletion = 16,

        UIOnly = 32,
        UIRequired = 64,
        InteractiveUIRequired = 128,

        SidegradeAction = 256,

        SystemChanges = Detect | Plan | Apply,

        InstallBehavior = Detect | Plan | Apply | ConfirmCompletion,
        ModifyBehavior = SystemChanges | ConfirmCompletion | UIRequired | InteractiveUIRequired | SidegradeAction,
        RepairBehavior = SystemChanges | ConfirmCompletion | SidegradeAction,
        UninstallBehavior = SystemChanges | ConfirmCompletion | SidegradeAction,

        // Not Install behavior
        ExtractBehavior = Extract | ConfirmCompletion,
        ExtractInfBehavior = Extract | ConfirmCompletion,
        ExtractMupBehavior = Extract | ConfirmCompletion,

        NoInstallBehavior = Detect | UIOnly | UIRequired | InteractiveUIRequired,
        AboutBehavior = Detect | UIOnly | UIRequired | InteractiveUIRequired,
        HelpBehavior = UIOnly | UIRequired | InteractiveUIRequired
    }

    /// <summary>
    /// What an <see cref="SDPAction"/> value encodes: bits 0-3 are the WiX launch action, and the
    /// bits from 4 up hold its <see cref="SDPActionBehavior"/> mask.
    /// </summary>
    public static class SDPActionExtensions
    {
        public static LaunchAction ToLaunchAction(this SDPAction action)
        {
            return (LaunchAction)((int)action & 0xF);
        }

        /// <summary>The action whose launch action Burn was started with; Unknown for the others.</summary>
        public static SDPAction ToSDPAction(this LaunchAction launchAction)
        {
            // Only Help 1, Uninstall 3, Install 5, Modify 6 and Repair 7 have a nonzero launch
            // nibble, each a distinct one, so any match is the only match. The Unknown guard keeps
            // a launch action of Unknown, and any unmatched launch action, resolving to
            // SDPAction.Unknown.
            foreach (SDPAction action in Enum.GetValues(typeof(SDPAction)))
            {
                if (launchAction != LaunchAction.Unknown && action.ToLaunchAction() == launchAction)
                {
                    return action;
                }
            }
            return SDPAction.Unknown;
        }

        public static SDPActionBehavior GetBehavior(this SDPAction action)
        {
            // Shifts out the launch nibble and keeps 12 bits, so only bits 4 to 15 count; Modify
            // 73078 (0x11D76) gives 0x1D7 = 471 = ModifyBehavior.
            return (SDPActionBehavior)(((int)action >> 4) & 0xFFF);
        }

        public static bool HasBehavior(this SDPAction action, SDPActionBehavior behavior)
        {
            // True only when every requested bit is set, so SystemChanges needs all three phases,
            // and None always matches.
            return (action.GetBehavior() & behavior) == behavior;
        }

        public static bool IsDetectPhaseRequired(this SDPAction action) => action.HasBehavior(SDPActionBehavior.Detect);
        public static bool IsPlanPhaseRequired(this SDPAction action) => action.HasBehavior(SDPActionBehavior.Plan);
        public static bool IsApplyPhaseRequired(this SDPAction action) => action.HasBehavior(SDPActionBehavior.Apply);
        public static bool IsExtractPhaseRequired(this SDPAction action) => action.HasBehavior(SDPActionBehavior.Extract);
        public static bool ConfirmCompletion(this SDPAction action) => action.HasBehavior(SDPActionBehavior.ConfirmCompletion);
        public static bool IsSidegradeAction(this SDPAction action) => action.HasBehavior(SDPActionBehavior.SidegradeAction);

        /// <summary>
        /// An install of a bundle that is already installed, in full UI, waits to detect until
        /// the user has chosen modify, repair or uninstall.
        /// </summary>
        public static bool IsDetectPhaseDelayed(this SDPAction action, BundleInfo bundle)
        {
            return action == SDPAction.Install && bundle.IsAlreadyInstalled && CommandSettings.Current?.Display == Display.Full;
        }

        /// <summary>An uninstall that a newer bundle runs while it upgrades this one.</summary>
        public static bool IsUninstallInTheContextOfAnUpgrade(this SDPAction action, Command command)
        {
            return action == SDPAction.Uninstall && command.Relation == RelationType.Upgrade;
        }
    }
}

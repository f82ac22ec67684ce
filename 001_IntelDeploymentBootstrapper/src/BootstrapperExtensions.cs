using System;

using Microsoft.Tools.WindowsInstallerXml;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Which kind of payload an extraction reads from; Unsupported is the default value.
    /// </summary>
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
        /// <summary>
        /// Prefix for resource identifiers of error messages.
        /// </summary>
        public const string ResourceIdErrorMessageIndicator = "ErrorMessage_";

        /// <summary>
        /// Setup error codes start above 20000; codes 6 and 3 are left unused, and 3 is a compile
        /// error where it is used.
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

    /// <summary>
    /// The numbers are fixed values; keep them unchanged when adding members, since values may
    /// already be stored or compared elsewhere.
    /// </summary>
    public enum SDPAction
    {
        Install = 373,
        Modify = 73078,
        Repair = 135543,
        Uninstall = 201075,

        // Not Install actions
        Extract = 1048960,
        ExtractInf = 2097536,
        ExtractMup = 4194688,

        NoInstall = 16780816,
        About = 33558032,

        Help = 2147421697
    }

    /// <summary>
    /// Each action has a matching mask of the steps it runs; for example, InstallBehavior is
    /// 1+2+4+16 = 23.
    /// </summary>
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
        /// <summary>
        /// Modify is the only system-changing action that needs interactive UI, because the user
        /// must choose features.
        /// </summary>
        ModifyBehavior = SystemChanges | ConfirmCompletion | UIRequired | InteractiveUIRequired | SidegradeAction,
        RepairBehavior = SystemChanges | ConfirmCompletion | SidegradeAction,
        UninstallBehavior = SystemChanges | ConfirmCompletion | SidegradeAction,

        // Not Install behavior
        ExtractBehavior = Extract | ConfirmCompletion,
        ExtractInfBehavior = Extract | ConfirmCompletion,
        ExtractMupBehavior = Extract | ConfirmCompletion,

        /// <summary>
        /// These actions never plan or apply, so the system is left unchanged.
        /// </summary>
        NoInstallBehavior = Detect | UIOnly | UIRequired | InteractiveUIRequired,
        AboutBehavior = Detect | UIOnly | UIRequired | InteractiveUIRequired,
        HelpBehavior = UIOnly | UIRequired | InteractiveUIRequired
    }
}

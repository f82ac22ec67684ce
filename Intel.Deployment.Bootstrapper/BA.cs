/*
 * Drives a WiX Burn bootstrapper through its detect, plan, apply and extract phases, with an
 * optional WPF wizard whose views follow each phase. Run sets up logging, settings and string
 * resources and takes the named-mutex concurrency lock. RunSetup then starts detection or
 * extraction and blocks in Dispatcher.Run until a handler shuts the dispatcher down or closes the
 * wizard. Engine callbacks chain the phases: detect completion calls Plan, plan completion calls
 * Apply or waits for the user, and apply or extract completion shows a final view or shuts down.
 * Package and feature state gathered during detection lives in Bundle.Packages and feeds planning
 * and a second replanning pass, while Result carries the exit code that FilterExitCode adjusts
 * before Engine.Quit.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.XPath;

using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.Views;
using Intel.Deployment.WindowsInstaller;
using System.Xml;

using BootstrapperResult = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result;
using ErrorEventArgs = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Serves as the base class for implementing an SDP-based bootstrapper application (BA).
    /// </summary>
    /// <remarks>
    /// The class serves as the midpoint between <see cref="ExtractableBA"/> and a concrete BA.
    /// </remarks>
    public class BA : ExtractableBA, IWorkAlone, INeverCrash
    {

        #region Properties

        /// <summary>
        /// Gets the current running instance of this application.
        /// </summary>
        public static BA Current { get; protected set; }

        /// <summary>
        /// Gets or sets the <see cref="Wizard"/> managing <see cref="Views.View"/> progression.
        /// </summary>
        public Wizard Wizard { get; set; }

        /// <summary>
        /// Gets or sets the bootstrapper application's main window.
        /// </summary>
        public virtual Window Window { get; set; }

        /// <summary>
        /// Gets the dispatcher associated with this instance.
        /// </summary>
        protected virtual Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="CommandSettings"/> for this instance.
        /// </summary>
        public virtual CommandSettings CommandSettings { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="BundleInfo"/> for this instance.
        /// </summary>
        public virtual BundleInfo Bundle { get; set; }

        /// <summary>
        /// Indicates that a custom action reported that a reboot is required.
        /// </summary>
        internal bool OverrideRebootRequired = false;

        /// <summary>
        /// The list of mutexes held for the duration of the process.
        /// </summary>
        private List<Mutex> ConcurrencyMutexes;

        /// <summary>
        /// The list of related bundles that must be removed prior to installation of the current bundle.
        /// </summary>
        private List<string> BundlesToForceRemoval;

        /// <summary>
        /// The prefix indicator for messages containing a custom error code.
        /// </summary>
        const string ErrorOverrideIndicator = "ErrorOverride_";

        /// <summary>
        /// The exit code that overrides the status reported by the engine.
        /// </summary>
        internal int? OverrideError = null;

        /// <summary>
        /// Indicates that the bundle is being planned a second time before it is applied.
        /// </summary>
        private volatile bool Replanning;

        /// <summary>
        /// Gets or sets the exit code of the process.
        /// </summary>
        public int Result { protected get; set; }

        /// <summary>
        /// Gets the exit codes that may be returned when MUP behavior is requested.
        /// </summary>
        int[] MupMappableExitCodes
        {
            // Built on first read and cached in _MupMappableExitCodes. When MUP behavior is on,
            // FilterExitCode passes through only these values and turns every other code into
            // DefaultSetupErrorCode.
            get
            {
                return _MupMappableExitCodes ?? (_MupMappableExitCodes = new int[] {
                    0,
                    5,
                    1633,
                    1223,
                    1602,
                    DefaultSetupErrorCode,
                    1639,
                    Win32Error.RebootInitiated,
                    3010,
                    SDPError.InvalidOperatingSystem,
                    SDPError.NoDeviceMatch,
                    SDPError.DowngradeRefused
                });
                }
        }
        int[] _MupMappableExitCodes;

        /// <summary>
        /// The default setup error code to exit with.
        /// </summary>
        const int DefaultSetupErrorCode = 1603;

        #endregion

        #region Constructors

        public BA()
            : base()
        {
            // Published first so that later code can reach this instance through the static
            // BA.Current.
            Current = this;
            ConcurrencyMutexes = new List<Mutex>();
            BundlesToForceRemoval = new List<string>();

            // WPF allows one Application per AppDomain and its constructor sets
            // Application.Current, so one is created only when none exists; the merged styles
            // below need it.
            if (Application.Current == null)
            {
                new Application();
            }

            // Falls back to this assembly as the resource assembly when the host set none.
            if (Application.ResourceAssembly == null)
            {
                Application.ResourceAssembly = typeof(BA).Assembly;
            }

            // Merge the styles ResourceDictionary into the Application's merged ResourceDictionaries.

            var styles = Application.LoadComponent(new Uri("/Bootstrapper;component/Styles/Styles.xaml", UriKind.Relative));

            // The cast yields null if the loaded XAML root is not a ResourceDictionary. Merging at
            // application level makes the styles available to every view the wizard shows.
            Application.Current.Resources.MergedDictionaries.Add(styles as ResourceDictionary);
        }

        #endregion

        #region BA Run Phases

        #region Apply

        /// <summary>
        /// Starts the apply phase of the engine.
        /// </summary>
        protected virtual void Apply()
        {
            Log.WriteLine("Beginning 'Apply' phase.");

            // The provider key is copied into a bundle variable before Apply so it is set for the
            // whole apply phase.
            Bundle.SetString("BUNDLEPROVIDERKEY", Bundle.ProviderKey);

            // The engine uses this handle as the parent window for UI it raises while applying.
            IntPtr dialogHwnd = Window.GetWindowHandle();

            Log.WriteLine("Window handle: " + dialogHwnd.ToString());

            Engine.Apply(dialogHwnd);
        }

        /// <summary>
        /// Uses a payload from the payload directory when one exists for a package with a download source.
        /// </summary>
        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            // Only packages with a download source are handled here; for the others the engine's
            // result is left as it was.
            if (!_String.IsNullOrWhiteSpace(args.DownloadSource))
            {
                // Map the package to its payload name and check whether the payload exists locally.
                XPathNavigator bootstrapperApplicationData = (new XPathDocument(Bundle.BADataFile)).CreateNavigator();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(bootstrapperApplicationData.NameTable);
                nsmgr.AddNamespace("wix", "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData");

                // Selects every attribute of the WixPayloadProperties element whose Package
                // attribute equals the requested id; the loop below keeps the value of the one
                // named Name.
                XPathNodeIterator propertyIterator = bootstrapperApplicationData.Select(String.Format("/wix:BootstrapperApplicationData/wix:WixPayloadProperties[@Package='{0}']/@*", args.PackageOrContainerId), nsmgr);

                // Stays empty when no Name attribute is found; Path.Combine then returns the
                // payload directory itself, File.Exists is false for a directory, and the engine
                // falls back to downloading.
                string payloadName = "";
                while (propertyIterator.MoveNext())
                {
                    if (propertyIterator.Current.Name == "Name")
                    {
                        payloadName = propertyIterator.Current.Value;
                        break;
                    }
                }

                string payloadPath = Path.Combine(Bundle.PayloadDirectory, payloadName);

                if (File.Exists(payloadPath))
                {
                    // The local file is registered first, and Retry makes the engine resolve the
                    // source again, now finding that path instead of downloading.
                    Engine.SetLocalSource(args.PackageOrContainerId, args.PayloadId, payloadPath);

                    args.Result = BootstrapperResult.Retry;
                }
                else
                {
                    args.Result = BootstrapperResult.Download;
                }
            }

            base.OnResolveSource(args);
        }

        /// <summary>
        /// Logs cache acquisition failures and translates HTTP errors to a custom exit code.
        /// </summary>
        protected override void OnCacheAcquireComplete(CacheAcquireCompleteEventArgs args)
        {
            if (!HResult.Succeeded(args.Status))
            {
                // The cast keeps the low 16 bits of the HRESULT, its Win32 code part; for example
                // 0x80070005 becomes 5.
                int win32Error = unchecked((ushort)args.Status);

                Log.WriteException("An error occurred during cache acquisition: {0} (0x{1:X8})", win32Error, args.Status);

                if (Win32Error.IsHttpError(win32Error))
                {
                    // Only the process exit code is replaced; OnApplyComplete later prefers
                    // OverrideError over the status the engine reports.
                    OverrideError = SDPError.NetworkError;

                    Log.WriteException(" Translating HTTP error to {0}.", OverrideError);
                }
            }

            base.OnCacheAcquireComplete(args);
        }

        /// <summary>
        /// Gets the reboot request reported by custom actions.
        /// </summary>
        protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
        {
            int customActionError = 0;

            // Only the custom action value 3010 is acted on: it sets the reboot flag, which
            // OnApplyComplete_RetainRestartInfo turns into a restart, and becomes the provisional
            // exit code.
            if (CustomActionProperties.IsSDFCustomActionInfo(args.Data, out customActionError))
            {
                if (customActionError == 3010)
                {
                    OverrideRebootRequired = true;

                    Result = customActionError;
                }
            }

            base.OnExecuteMsiMessage(args);
        }

        /// <summary>
        /// Sets <see cref="Package.CompletedSuccessfully"/>.
        /// </summary>
        protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
        {
            // The package is updated through the dispatcher, like the detect handlers that create
            // the package entries.
            Dispatcher.CheckAndInvoke(() =>
            {
                // Packages not seen during detection are ignored. Each feature takes the package's
                // outcome, since completion is reported per package.
                if (Bundle.Packages.ContainsKey(args.PackageId))
                {
                    Package package = Bundle.Packages[args.PackageId];

                    bool success = HResult.Succeeded(args.Status);

                    package.CompletedSuccessfully = success;

                    if (package.Features.Any())
                    {
                        foreach (Feature feature in package.Features.Values)
                        {
                            feature.CompletedSuccessfully = success;
                        }
                    }
                }
            });

            base.OnExecutePackageComplete(args);
        }

        /// <summary>
        /// Checks for the final exit code and moves on to the finish, restart or shutdown.
        /// </summary>
        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            base.OnApplyComplete(args);

            OnApplyComplete(args.Status, args.Restart);
        }

        private void OnApplyComplete(int status, ApplyRestart restart)
        {
            // ?? binds looser than &, so this reads OverrideError ?? (status & 0xFFFF): an
            // override from cache or error handling wins, otherwise the low 16 bits of the
            // HRESULT; for example 0x80070643 gives 0x643, which is 1603.
            int finalExitCode = OverrideError ?? status & 0xFFFF;

            // A nonzero code ends the flow through IndicateError, which stores it in Result and
            // then closes, interrupts or shuts down depending on display mode.
            if (finalExitCode != 0)
            {
                IndicateError(finalExitCode);

                return;
            }
            else
            {
                // Result is reset to 0 even if a custom action stored 3010 earlier; the restart
                // step below records a restart code again when one is needed.
                Result = finalExitCode;

                OnApplyComplete_RetainRestartInfo(ref restart);
            }

            // Full UI asks for confirmation on a finish or restart view. Every other path either
            // launches the approved executable, whose completion then shuts down, or shuts down at
            // once.
            if (CommandSettings.Display == Display.Full && CommandSettings.Action.ConfirmCompletion())
            {
                Dispatcher.CheckAndBeginInvoke(() =>
                {
                    Wizard.NextView(restart == ApplyRestart.None ? CreateFinishView() : CreateRestartView());
                });
            }
            else
            {
                if (Bundle.LaunchApplication)
                {
                    LaunchApprovedExe();
                }
                else
                {
                    ShutdownDispatcher();
                }
            }
        }

        private void OnApplyComplete_RetainRestartInfo(ref ApplyRestart restart)
        {
            // ApplyRestart is compared by order: a custom-action reboot raises any value below
            // RestartRequired to RestartRequired and leaves higher values as they are.
            if (OverrideRebootRequired && restart < ApplyRestart.RestartRequired)
            {
                restart = ApplyRestart.RestartRequired;
            }

            // In full UI Result stays 0 and the restart view handles the restart. Otherwise an
            // Always or Automatic setting records Win32Error.RebootInitiated, which OnShutdown
            // turns into an engine restart; any other setting records 3010 and OnShutdown requests
            // no restart.
            if (restart != ApplyRestart.None && CommandSettings.Display != Display.Full)
            {
                if (CommandSettings.Restart == Restart.Always || CommandSettings.Restart == Restart.Automatic)
                {
                    Result = Win32Error.RebootInitiated;
                }
                else
                {
                    Result = 3010;
                }
            }
        }

        #endregion

        #region Concurrency Handling

        /// <summary>
        /// Grabs the bundle concurrency lock.
        /// </summary>
        /// <exception cref="Win32Exception">A bundle instance is already installing on this computer.</exception>
        public virtual void EnterConcurrencyLock()
        {
            // When IsUninstallInTheContextOfAnUpgrade is true for Command, no lock is taken and
            // LeaveConcurrencyLock later finds nothing to release.
            if (!CommandSettings.Action.IsUninstallInTheContextOfAnUpgrade(Command))
            {
                // The retrieval mutex serializes the creation and release of the concurrency
                // mutexes across processes; the wait is up to 10 seconds before failing with 1618.
                using (Mutex mutex = GetMutexRetrievalMutex())
                {
                    if (TryObtainMutex(mutex, TimeSpan.FromSeconds(10)))
                    {
                        try
                        {
                            // On success the acquired mutexes sit in ConcurrencyMutexes, owned by
                            // this thread until LeaveConcurrencyLock.
                            CreateConcurrencyLockMutex();
                        }
                        finally
                        {
                            // Released when CreateConcurrencyLockMutex throws too: disposing the
                            // Mutex does not release ownership.
                            mutex.ReleaseMutex();
                        }
                    }
                    else
                    {
                        throw new Win32Exception(1618, "Unable to retrieve mutex retrieval mutex, entering concurrency lock.");
                    }
                }
            }
        }

        /// <summary>
        /// Gets the mutex that guards the creation and release of the concurrency mutexes.
        /// </summary>
        protected static Mutex GetMutexRetrievalMutex()
        {
            // The Global\ prefix puts the name in the global kernel namespace, so processes in
            // every session share this mutex. Because initiallyOwned is false, ownership comes
            // only from a later wait.
            return new Mutex(false, "Global\\1AE361AC-6D29-4C31-8353-7E02C901CD8B");
        }

        /// <summary>
        /// Creates the concurrency lock mutexes listed by the bundle.
        /// </summary>
        protected virtual void CreateConcurrencyLockMutex()
        {
            try
            {
                // One mutex for each entry of the indexed ConcurrencyMutex list. The loop stops at
                // the first mutex held elsewhere, and those acquired before it stay in
                // ConcurrencyMutexes for LeaveConcurrencyLock to release.
                foreach (string mutexId in Bundle.GetStringIndexedList("ConcurrencyMutex"))
                {
                    CreateConcurrencyLockMutex(mutexId);
                }
            }
            catch (Win32Exception)
            {
                // Lock conflicts keep the message from the per-id method. Any other failure, for
                // example while reading the list, is logged and rethrown as a Win32Exception with
                // code 1618, which Run reports as the exit code.
                throw;
            }
            catch (Exception ex)
            {
                Log.WriteException("An error occurred while retrieving SDF concurrency mutexes.");
                Log.WriteException(ex);
                throw new Win32Exception(1618, "An error occurred while retrieving mutexes.");
            }
        }

        /// <summary>
        /// Create a specific concurrency lock mutex and add it to the mutex collection.
        /// </summary>
        protected virtual void CreateConcurrencyLockMutex(string mutexId)
        {
            // The id ALL, in any letter case, stands for one fixed global mutex name; every other
            // id is used as the mutex name exactly as given.
            if (mutexId.Equals("ALL", StringComparison.InvariantCultureIgnoreCase))
            {
                mutexId = "Global\\EABA5729-DAE5-41FE-B7EE-FB2ACF650217";
            }

            Mutex mutex = new Mutex(false, mutexId);

            // A zero timeout means the check never waits, so a mutex already held by another
            // instance fails at once.
            if (TryObtainMutex(mutex))
            {
                ConcurrencyMutexes.Add(mutex);
            }
            else
            {
                // The handle that was not acquired is disposed before throwing. Both branches use
                // exit code 1618 and differ only in their message.
                mutex.Dispose();

                if (mutexId == "Global\\EABA5729-DAE5-41FE-B7EE-FB2ACF650217")
                {
                    throw new Win32Exception(1618, "Multiple setup behavior check failed for global mutex: " + mutexId);
                }
                else
                {
                    throw new Win32Exception(1618, "Multiple setup behavior check failed for product mutex: " + mutexId);
                }
            }
        }

        /// <summary>
        /// Releases all currently held mutexes.
        /// </summary>
        public virtual void LeaveConcurrencyLock()
        {
            try
            {
                using (Mutex mutex = GetMutexRetrievalMutex())
                {
                    if (TryObtainMutex(mutex, TimeSpan.FromSeconds(10)))
                    {
                        // ReleaseMutex must run on the thread that acquired the mutex. A failure
                        // for one mutex is logged, and the remaining mutexes are still released.
                        foreach (Mutex m in ConcurrencyMutexes)
                        {
                            if (m != null)
                            {
                                try
                                {
                                    m.ReleaseMutex();
                                    m.Close();
                                    m.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex);
                                }
                            }
                        }

                        // After clearing, a second call has nothing to release.
                        ConcurrencyMutexes.Clear();

                        // Let go of the mutex retrieval mutex

                        mutex.ReleaseMutex();
                    }
                    else
                    {
                        throw new Win32Exception(1618, "Unable to retrieve mutex retrieval mutex, leaving concurrency lock.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("An error occurred while attempting to release mutexes. Logging and continuing...");
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// Try to obtain the mutex without waiting.
        /// </summary>
        private bool TryObtainMutex(Mutex mutex)
        {
            return TryObtainMutex(mutex, TimeSpan.Zero);
        }

        /// <summary>
        /// exitContext is true. AbandonedMutexException means the previous owner ended without
        /// releasing; the wait still grants ownership, so the mutex counts as acquired.
        /// </summary>
        bool TryObtainMutex(Mutex mutex, TimeSpan timeout)
        {
            bool success = false;

            try
            {
                success = mutex.WaitOne(timeout, true);
            }
            catch (AbandonedMutexException)
            {
                success = true;
            }

            return success;
        }

        #endregion

        #region Detect

        protected virtual void Detect()
        {
            Log.WriteLine("Beginning 'Detect' phase.");

            // Detection runs asynchronously in the engine. Results arrive through the OnDetect
            // callbacks below and end in OnDetectComplete.
            Engine.Detect();
        }

        /// <summary>
        /// Reads the installation folder of an installed product from the registry.
        /// </summary>
        private void RetrieveInstallationFolder()
        {
            // The bundle's MsiUpgradeCode variable is the key used under the Products path;
            // without it no folder is looked up.
            string productCode = Bundle.GetStringOrNull("MsiUpgradeCode");

            if (String.IsNullOrEmpty(productCode))
            {
                Log.WriteLine("Couldn't read MsiUpgradeCode for installation folder detection");

                return;
            }

            List<string> sdpNames = new List<string>();
            sdpNames.Add("SDF");
            sdpNames.Add("IIF");

            // Every hive view is tried in enumeration order, and SDF is tried before IIF within
            // each view. The first non-empty InstallFolder is stored and the search stops, so
            // earlier combinations take precedence.
            foreach (RegistryAccess.RegistryHiveView registryView in (RegistryAccess.RegistryHiveView[])Enum.GetValues(typeof(RegistryAccess.RegistryHiveView)))
            {
                using (RegistryKey baseSubKey = RegistryAccess.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                {
                    foreach (string sdpName in sdpNames)
                    {
                        // For example, an SDF product is looked up at SOFTWARE\Intel\SDF\Products\
                        // followed by the code.
                        string subKeyPath = @"SOFTWARE\Intel\" + sdpName + @"\Products\" + productCode;

                        using (RegistryKey registrySubKey = baseSubKey.OpenSubKey(subKeyPath))
                        {
                            if (registrySubKey != null)
                            {
                                string installFolder = Convert.ToString(registrySubKey.GetValue("InstallFolder"));

                                if (!String.IsNullOrEmpty(installFolder))
                                {
                                    Bundle.InstallFolder = installFolder;

                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            // Get the behavior

            string behaviorName = "SDPRelatedBundle_" + args.BundleTag;

            // The configured behavior comes from a bundle variable named SDPRelatedBundle_
            // followed by the related bundle's tag. When this yields null, the behavior step below
            // is skipped.
            RelatedOperation? behaviorOperation = Bundle.GetEnumOrNull<RelatedOperation>(behaviorName);

            // Log related operation settings

            Log.WriteLine("          Tag: " + args.BundleTag);

            Log.WriteLine("    Operation: " + args.Operation.ToString());

            Log.WriteLine("Operation var: " + behaviorOperation.ToString());

            // Process the operation

            if (args.RelationType == RelationType.Upgrade)
            {
                // Each upgrade-related bundle overwrites InstalledVersion, so when several are
                // found the last one reported wins.
                Bundle.InstalledVersion = args.Version;
                
                // Downgrade and None both mark the related bundle for forced removal in
                // OnPlanRelatedBundle. Only Downgrade also flags a downgrade, which OnPlanComplete
                // refuses for installs unless ForceDowngrade is set. Other operations are left to
                // the engine.
                switch (args.Operation)
                {
                    case RelatedOperation.Downgrade:
                    
                        BundlesToForceRemoval.Add(args.ProductCode);
                        
                        Bundle.IsDowngrade = true;
                    
                        break;
                
                    case RelatedOperation.None:
                    
                        BundlesToForceRemoval.Add(args.ProductCode);
                    
                        break;
                }

                // Runs for each upgrade-related bundle to find where the installed product lives.
                RetrieveInstallationFolder();
            }

            // Perform detection behavior

            if (behaviorOperation != null)
            {
                // The configured behavior is applied for any relation type, on top of what the
                // engine reported.
                OnDetectRelatedBundleBehavior(args, behaviorOperation.Value);
            }

            // Detect restart condition

            OnDetectRelatedBundleRequiresRestart(args);

            base.OnDetectRelatedBundle(args);
        }

        /// <summary>
        /// Applies the related bundle behavior configured for the bundle tag.
        /// </summary>
        protected virtual void OnDetectRelatedBundleBehavior(DetectRelatedBundleEventArgs args, RelatedOperation behaviorOperation)
        {
            // MajorUpgrade and Downgrade are the only accepted values; any other value throws
            // NotImplementedException out of the detect callback.
            if (behaviorOperation == RelatedOperation.MajorUpgrade)
            {
                BundlesToForceRemoval.Add(args.ProductCode);

                Log.WriteLine("    The detected related bundle will be removed.");
            }
            else if (behaviorOperation == RelatedOperation.Downgrade)
            {
                Bundle.IsDowngrade = true;

                Log.WriteLine("    The current bundle will be treated as a downgrade to the detected related bundle.");
            }
            else
            {
                throw new NotImplementedException(String.Format(CultureInfo.InvariantCulture, "    The related bundle operation is not supported: {0}", behaviorOperation.ToString()));
            }
        }

        /// <summary>
        /// Detects whether the related bundle has a pending restart.
        /// </summary>
        protected virtual void OnDetectRelatedBundleRequiresRestart(DetectRelatedBundleEventArgs args)
        {
            // The key name is the related product code with a .RebootRequired suffix under the
            // Uninstall key. If that key exists, RestartConflict is set, and OnDetectComplete then
            // fails with 350.
            string hKeyName = String.Format(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{0}.RebootRequired", args.ProductCode);

            using (RegistryKey requiresRestart = Registry.LocalMachine.OpenSubKey(hKeyName))
            {
                if (requiresRestart != null)
                {
                    Log.WriteLine("Restart conflict detected: " + args.ProductCode);

                    Bundle.RestartConflict = true;
                }
            }
        }

        /// <summary>
        /// Hook for derived classes. Returning false stops OnDetectComplete before the base handler
        /// and before planning, so nothing further happens unless the override does it.
        /// </summary>
        public virtual bool OnDetectComplete_Custom(DetectCompleteEventArgs args)
        {
            return true;
        }

        public virtual bool CheckOSRequirements()
        {
            // OSCheck holds a Burn condition string. A false result records InvalidOperatingSystem
            // through IndicateError and returns false, so OnDetectComplete stops.
            string condition = Engine.StringVariables["OSCheck"];

            if (!Engine.EvaluateCondition(condition))
            {
                IndicateError(SDPError.InvalidOperatingSystem);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Check for installed .NET shared frameworks.
        /// </summary>
        protected override void OnDetectBegin(DetectBeginEventArgs args)
        {
            // Runs at the start of detection so the framework version variables are set before the
            // rest of detection runs.
            DetectDotNet();

            base.OnDetectBegin(args);
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            // The OS check runs first, then the custom hook; if either fails, the base handler and
            // planning are skipped.
            if (!CheckOSRequirements())
            {
                return;
            }

            if (!OnDetectComplete_Custom(args))
            {
                return;
            }

            base.OnDetectComplete(args);

            OnDetectComplete(args.Status);
        }

        /// <summary>
        /// Stores the latest installed version of each .NET shared framework in a bundle variable.
        /// </summary>
        private void DetectDotNet()
        {
            // Only the 32-bit registry view is opened, and both the x86 and x64 install records
            // are read from it.
            using (RegistryKey key = RegistryAccess.OpenBaseKey(RegistryHive.LocalMachine, RegistryAccess.RegistryHiveView.X86))
            {
                if (key != null)
                {
                    List<string> targets = new List<string>();
                    targets.Add("x86");
                    targets.Add("x64");

                    foreach (string target in targets)
                    {
                        string subKeyPath = @"Software\dotnet\Setup\InstalledVersions\" + target + @"\sharedfx";

                        using (RegistryKey sharedFramework = key.OpenSubKey(subKeyPath))
                        {
                            if (sharedFramework != null)
                            {
                                // Each subkey is a framework name whose value names are version
                                // strings, and a value with a nonzero number counts as installed.
                                // For example, Microsoft.NETCore.App holding 3.1.4=1 and 5.0.2=1
                                // under x64 sets MicrosoftNETCoreApp_5_x64 to 5.0.2.
                                foreach (string subKeyName in sharedFramework.GetSubKeyNames())
                                {
                                    // Starts at 0.0, so a framework with no nonzero value still
                                    // gets a variable, with major 0 in its name and version 0.0.
                                    Version latestVersion = new Version();

                                    using (RegistryKey subKey = sharedFramework.OpenSubKey(subKeyName))
                                    {
                                        foreach (string valueName in subKey.GetValueNames())
                                        {
                                            if (Convert.ToInt32(subKey.GetValue(valueName, 0)) != 0)
                                            {
                                                Version currentVersion = Version.Parse(valueName);

                                                if (currentVersion > latestVersion)
                                                {
                                                    latestVersion = currentVersion;
                                                }
                                            }
                                        }
                                    }

                                    Bundle.SetVersion(String.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}", subKeyName.Replace(".", ""), latestVersion.Major, target), Engine.NormalizeVersion(latestVersion));
                                }
                            }
                        }
                    }
                }
            }
        }

        protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
        {
            base.OnDetectRelatedMsiPackage(args);

            Log.WriteLine("     PackageId: " + args.PackageId);
            Log.WriteLine("     ProductCode: " + args.ProductCode);

            // Every related MSI product code found during detection is collected once.
            if (!Bundle.InstalledProductCodes.Contains(args.ProductCode))
            {
                Bundle.InstalledProductCodes.Add(args.ProductCode);
            }
            
            // InstalledVersion is filled only if still empty, so a version already stored by
            // OnDetectRelatedBundle or an earlier package is kept.
            if (args.Operation == RelatedOperation.MajorUpgrade)
            {
                if (Bundle.InstalledVersion == null)
                {
                    Bundle.InstalledVersion = args.Version;
                }
            }
            else if (args.Operation == RelatedOperation.Downgrade)
            {
                if (Bundle.InstalledVersion == null)
                {
                    Bundle.InstalledVersion = args.Version;
                }

                Bundle.IsDowngrade = true;
            }
        }

        protected virtual void OnDetectComplete(int status)
        {
            // A restart conflict found on a related bundle fails detection with 350 before the
            // status is checked.
            if (Bundle.RestartConflict)
            {
                IndicateError(350);

                return;
            }

            if (HResult.Succeeded(status))
            {
                // Actions that need a plan go straight to Plan; any other action with visible UI
                // only advances the wizard.
                if (CommandSettings.Action.IsPlanPhaseRequired())
                {
                    Plan();
                }
                else
                {
                    if (CommandSettings.Display > Display.None)
                    {
                        Dispatcher.CheckAndInvoke(Wizard.NextView);
                    }
                }
            }
            else
            {
                IndicateError(status);
            }
        }

        /// <summary>
        /// Prepare a <see cref="Package"/>.
        /// </summary>
        protected override void OnDetectPackageBegin(DetectPackageBeginEventArgs args)
        {
            Dispatcher.CheckAndInvoke(() =>
            {
                // Any existing entry for this id is replaced. The entry is created first because
                // DetectRelatedKB, OnDetectMsiFeature and the plan handlers index Bundle.Packages
                // by this id.
                Bundle.Packages[args.PackageId] = new Package(args.PackageId, this.Bundle);
            });

            base.OnDetectPackageBegin(args);

            DetectRelatedKB(args.PackageId);
        }

        /// <summary>
        /// Counts the installed hotfixes matching the KB of an MSU package.
        /// </summary>
        protected virtual void DetectRelatedKB(string packageId)
        {
            string packageType;

            // Only packages whose PackageType property is msu, in any letter case, are checked.
            if (Bundle.Packages[packageId].Properties.TryGetValue("PackageType", out packageType) && packageType.Equals("msu", StringComparison.InvariantCultureIgnoreCase))
            {
                XPathNavigator doc = new XPathDocument(Bundle.ManifestFile).CreateNavigator();
                
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("wix", "http://schemas.microsoft.com/wix/2008/Burn");

                // The KB attribute of the matching MsuPackage element in the Burn manifest
                // supplies the hotfix number.
                XPathNavigator kbNode = doc.SelectSingleNode(String.Format("/wix:BurnManifest/wix:Chain/wix:MsuPackage[@Id='{0}']/@KB", packageId), nsmgr);

                if (kbNode != null && !_String.IsNullOrWhiteSpace(kbNode.Value))
                {
                    string kbNumber = kbNode.Value;

                    // Matches the number as written and, when it lacks a KB prefix, also the
                    // prefixed form; for the number 123456 the filter accepts HotFixId 123456 or
                    // KB123456.
                    string query = "HotFixId=" + _String.WithQuotes(kbNumber);

                    if (!kbNumber.StartsWith("KB", StringComparison.InvariantCultureIgnoreCase))
                    {
                        query = query + " or HotFixId=" + _String.WithQuotes("KB" + kbNumber);
                    }

                    using (ManagementObjectSearcher queryer = new ManagementObjectSearcher(new SelectQuery("Win32_QuickFixEngineering", query)))
                    {
                        var count = queryer.Get().Count;

                        // The count, which is 0 when no hotfix matches, goes into a variable named
                        // after the number as written in the manifest, for example
                        // QFEHotfix_Installed_123456.
                        Bundle.SetNumber("QFEHotfix_Installed_" + kbNumber, count);
                    }
                }
            }
        }

        protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
        {
            Dispatcher.CheckAndInvoke(() =>
            {
                // Relies on the entry created in OnDetectPackageBegin. Features are keyed by id,
                // and a repeated id replaces the earlier feature.
                Package package = Bundle.Packages[args.PackageId];

                package.Features[args.FeatureId] = new Feature(args.FeatureId, args.State, package, this.Bundle);
            });

            base.OnDetectMsiFeature(args);
        }

        protected override void OnDetectUpdateComplete(DetectUpdateCompleteEventArgs args)
        {
            base.OnDetectUpdateComplete(args);
        }
        
        protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            Dispatcher.CheckAndInvoke(() =>
            {
                // OnPlanPackageBegin later reads this detected state for the repair case.
                Bundle.Packages[args.PackageId].State = args.State;
            });

            base.OnDetectPackageComplete(args);
        }

        protected virtual void IndicateError(int errorCode)
        {
            // Result is set before the UI reacts, so this becomes the exit code unless something
            // later overwrites it.
            Result = errorCode;

            Log.WriteException(new Win32Exception(errorCode));

            // Passive closes the wizard and full display interrupts it with an error view. With no
            // display the dispatcher is shut down, which ends Dispatcher.Run in RunSetup.
            switch (CommandSettings.Display)
            {
                case Display.Passive:
                    Dispatcher.CheckAndInvoke(() =>
                    {
                        Wizard.Close();
                    });
                    break;
                case Display.Full:
                    Dispatcher.CheckAndInvoke(() =>
                    {
                        Wizard.Interrupt(CreateErrorView(errorCode));
                    });
                    break;
                default:
                    Dispatcher.InvokeShutdown();

                    break;
            }
        }

        protected override void OnError(ErrorEventArgs args)
        {
            base.OnError(args);

            GetMoreErrorInformation(args);
        }

        /// <summary>
        /// Determines the exit code for an error and whether to retry, cancel or ask the user.
        /// </summary>
        protected virtual void GetMoreErrorInformation(ErrorEventArgs args)
        {
            lock (Engine.GetProgressMutex())
            {
                // The checks run in order and the first match wins: override marker in the
                // message, custom action error in the data, cancellation, then automatic retry or
                // user input. The first two set both the exit code and the override and leave
                // args.Result as the engine set it.
                int overrideProcessExitCode = 0;

                // Check the message for an error code override indicator. 

                if (TryGetOverrideError(args.ErrorMessage, out overrideProcessExitCode))
                {
                    OverrideError = Result = overrideProcessExitCode;

                    return;
                }

                // Check Custom Action Results

                if (CustomActionProperties.IsSDFCustomActionError(args.Data, out overrideProcessExitCode))
                {
                    OverrideError = Result = overrideProcessExitCode;

                    return;
                }

                // Check if user cancellation occurred

                if (IsCancelled(args.ErrorCode))
                {
                    // Cancel goes back to the engine, and the cancellation code becomes both the
                    // exit code and the override, so OnApplyComplete reports it.
                    args.Result = BootstrapperResult.Cancel;

                    OverrideError = Result = args.ErrorCode;
                    
                    return;
                }

                // Only errors that ModalInputView says need input reach retries or a prompt; the
                // others keep the engine's default result.
                if (Views.ModalInputView.IsRequired(args))
                {
                    if (RetryAutomatically(args))
                    {
                        // Pauses one second before each automatic retry, blocking the thread that
                        // raised the error.
                        Thread.Sleep(1000);

                        args.Result = BootstrapperResult.Retry;

                        Log.WriteLine("Automatic retry: " + args.ErrorMessage);

                        return;
                    }

                    // Without full UI no prompt is shown, so when no automatic retry applies
                    // args.Result keeps the engine's value.
                    if (CommandSettings.Display == Display.Full)
                    {
                        GetErrorInputFromUser(args);
                    }            
                }
            }
        }

        protected virtual void GetErrorInputFromUser(ErrorEventArgs args)
        {
            ModalInputView modalInput = null;

            Dispatcher.CheckAndInvoke(() =>
            {
                modalInput = new ModalInputView(args);

                Wizard.Interrupt(modalInput);
            });

            // The null check covers the case where the dispatcher lambda did not create the view.
            if (modalInput != null)
            {
                BootstrapperResult result = modalInput.GetResult();

                // A result of None or below leaves the engine's result unchanged.
                if (result > BootstrapperResult.None)
                {
                    args.Result = result;
                }
            }

            // After the prompt, the wizard returns to the view it showed before the interruption.
            Dispatcher.CheckAndInvoke(Wizard.PreviousView);
        }

        protected virtual bool RetryAutomatically(ErrorEventArgs args)
        {
            // Retry windows are keyed by the error message text, so repeated reports of the same
            // message share one stopwatch.
            string key = args.ErrorMessage;

            if (ModalInputView.IsRetryAllowed(args) && Bundle.AutoRetryTimeLimit > 0)
            {
                if (!RetryTimers.ContainsKey(key))
                {
                    Stopwatch retryTimer = new Stopwatch();

                    retryTimer.Start();

                    RetryTimers.Add(key, retryTimer);
                }

                Stopwatch timer = RetryTimers[key];

                // The limit is compared with elapsed milliseconds; with a limit of 30000 and the
                // one-second pause, an error that recurs at once is retried about 30 times. After
                // that the entry is removed and false is returned, so the next report of that
                // message starts a new window.
                if (timer.ElapsedMilliseconds < Bundle.AutoRetryTimeLimit)
                {
                    return true;
                }

                RetryTimers.Remove(key);
            }

            return false;
        }

        private Dictionary<string, Stopwatch> RetryTimers = new Dictionary<string, Stopwatch>();

        /// <summary>
        /// These two codes count as cancellation; 1602 is also the code OnWizardCancelled stores.
        /// </summary>
        private bool IsCancelled(int error)
        {
            return error == 1602
                || error == 1223;
        }

        private bool TryGetOverrideError(string errorMessage, out int errorCode)
        {
            // The message must be ErrorOverride_ followed only by an integer: ErrorOverride_1234
            // yields 1234, while ErrorOverride_12ab or a null message returns false with errorCode
            // 0.
            if (errorMessage != null && errorMessage.StartsWith(ErrorOverrideIndicator))
            {
                errorMessage = errorMessage.Substring(ErrorOverrideIndicator.Length);

                if (Int32.TryParse(errorMessage, out errorCode))
                {
                    return true;
                }
            }

            errorCode = 0;

            return false;
        }
        #endregion

        #region Extract

        protected virtual void Extract()
        {
            Extract(this.CommandSettings.Action);
        }

        protected virtual void Extract(SDPAction action)
        {
            Log.WriteLine("Beginning 'Extract' phase.");

            // Each extract action starts an asynchronous extraction into
            // CommandSettings.ExtractPath, which completes through OnExtractComplete. Any other
            // action is only logged and starts nothing.
            if (action == SDPAction.Extract)
            {
                ExtractableBAEngine.ExtractAsync(Engine, CommandSettings.ExtractPath);
            }
            else if (action == SDPAction.ExtractInf)
            {
                ExtractableBAEngine.ExtractInfAsync(Engine, CommandSettings.ExtractPath);
            }
            else if (action == SDPAction.ExtractMup)
            {
                ExtractableBAEngine.ExtractMupAsync(Engine, CommandSettings.ExtractPath);
            }
            else
            {
                Log.WriteException("Extraction called for incorrect run mode: " + action.ToString());
            }
        }

        protected override void OnExtractComplete(ExtractCompleteEventArgs args)
        {
            base.OnExtractComplete(args);

            OnExtractComplete(args.Status);
        }

        private void OnExtractComplete(int status)
        {
            // The status is the exit code in every display mode; full UI also shows a failure.
            Result = status;

            switch (CommandSettings.Display)
            {
                case Display.Passive:
                    Dispatcher.CheckAndBeginInvoke(() =>
                    {
                        Wizard.Close();
                    });
                    break;
                case Display.Full:
                    // A successful full-UI extraction moves to the finish view only when the
                    // action asks to confirm completion. A failure goes through IndicateError,
                    // which stores the same status again.
                    if (status == 0)
                    {
                        if (CommandSettings.Action.ConfirmCompletion())
                        {
                            Dispatcher.CheckAndBeginInvoke(() =>
                            {
                                Wizard.NextView(CreateFinishView());
                            });
                        }
                    }
                    else
                    {
                        IndicateError(status);
                    }
                    break;
                default:
                    Dispatcher.InvokeShutdown();
                    break;
            }
        }
        #endregion

        #region Plan

        protected virtual void Plan()
        {
            // The SDP action is mapped to the engine's launch action; planning results arrive
            // through the OnPlan callbacks below.
            Engine.Plan(CommandSettings.Action.ToLaunchAction());
        }

        /// <summary>
        /// Plans again with the states requested by the BA; the plan is applied once it completes.
        /// </summary>
        protected virtual void ReplanAndApply()
        {
            // The flag makes the plan handlers replay the stored BARequested states and makes
            // OnPlanComplete apply right away.
            Replanning = true;

            Plan();
        }

        /// <summary>
        /// Plans the removal of related bundles that must be removed.
        /// </summary>
        protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
        {
            // Only bundles the engine would leave alone are changed, and ids are compared ignoring
            // case. They are planned Absent, so they are removed by this run; the ids come from
            // the detect handlers for related bundles.
            if (args.State == RequestState.None && BundlesToForceRemoval.Any(id => id.Equals(args.BundleId, StringComparison.InvariantCultureIgnoreCase)))
            {
                Log.WriteLine("Planning related bundle for uninstall. BundleId: '{0}' State: '{1}' Result: '{2}'", args.BundleId, args.State, args.Result);

                args.State = RequestState.Absent;
            }

            base.OnPlanRelatedBundle(args);
        }

        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            Package package = Bundle.Packages[args.PackageId];

            // The first plan records the engine's default and seeds BARequested, unless
            // BARequested was preplanned, in which case that value replaces the engine's choice.
            // When replanning, the engine's state is ignored and whatever BARequested holds now is
            // used.
            if (!Replanning)
            {
                package.DefaultRequested = args.State;

                // During repair, a package detected as Absent is planned Absent instead of Repair,
                // so the repair does not add it.
                if (this.CommandSettings.Action == SDPAction.Repair && args.State == RequestState.Repair && package.State == PackageState.Absent)
                {
                    args.State = RequestState.Absent;
                }

                if (package.BARequestedIsPreplanned)
                {
                    args.State = package.BARequested;
                }
                else
                {
                    package.BARequested = args.State;
                }
            }
            else
            {
                args.State = package.BARequested;
            }

            base.OnPlanPackageBegin(args);
        }

        protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
        {
            Feature feature = Bundle.Packages[args.PackageId].Features[args.FeatureId];

            if (!Replanning)
            {
                feature.DefaultRequested = args.State;

                if (feature.BARequestedIsPreplanned)
                {
                    args.State = feature.BARequested;
                }
                else
                {
                    // An Unknown feature state becomes Local for install and Absent for uninstall,
                    // and stays Unknown for other actions. The result is stored as BARequested for
                    // replanning.
                    if (args.State == FeatureState.Unknown)
                    {
                        if (this.CommandSettings.Action == SDPAction.Install)
                        {
                            args.State = FeatureState.Local;
                        }
                        else if (this.CommandSettings.Action == SDPAction.Uninstall)
                        {
                            args.State = FeatureState.Absent;
                        }
                    }

                    feature.BARequested = args.State;
                }
            }
            else
            {
                args.State = feature.BARequested;
            }

            base.OnPlanMsiFeature(args);
        }

        protected override void OnPlanPackageComplete(PlanPackageCompleteEventArgs args)
        {
            // Execute and Rollback are recorded only on the first pass; a replan keeps the values
            // from that pass.
            if (!Replanning)
            {
                Package package = Bundle.Packages[args.PackageId];

                package.Execute = args.Execute;
                package.Rollback = args.Rollback;
            }

            base.OnPlanPackageComplete(args);
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            base.OnPlanComplete(args);

            OnPlanComplete(args.Status);
        }

        /// <summary>
        /// Applies after replanning; otherwise adds the wizard views and applies when no confirmation is needed.
        /// </summary>
        private void OnPlanComplete(int status)
        {
            if (HResult.Succeeded(status))
            {
                // After a replan, apply starts at once if the action needs it; the views were
                // already added on the first pass.
                if (Replanning)
                {
                    if (CommandSettings.Action.IsApplyPhaseRequired())
                    {
                        Apply();
                    }
                }
                else
                {
                    if (CommandSettings.Display > Display.None)
                    {
                        // Views that depend on detection results, such as the feature tree, are
                        // added now that packages and features are known.
                        InitializeWizardViews_PlanComplete();
                    }

                    // An install detected as a downgrade stops here unless ForceDowngrade is set,
                    // and goes to the downgrade prompt or refusal instead.
                    if (CommandSettings.Action == SDPAction.Install && Bundle.IsDowngrade && !CommandSettings.ForceDowngrade)
                    {
                        IndicateDowngradeConflict();
                    }
                    else
                    {
                        if (CommandSettings.Display > Display.None)
                        {
                            Dispatcher.CheckAndInvoke(Wizard.NextView);
                        }

                        // Without full UI nothing waits for the user, so an action that needs
                        // apply starts at once and any other action throws.
                        if (CommandSettings.Display != Display.Full)
                        {
                            if (CommandSettings.Action.IsApplyPhaseRequired())
                            {
                                Apply();
                            }
                            else
                            {
                                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Invalid action: '{0}'", CommandSettings.Action));
                            }
                        }
                    }
                }
            }
            else
            {
                IndicateError(status);
            }
        }

        protected virtual void IndicateDowngradeConflict()
        {
            // The prompt appears only in full UI when the bundle does not forbid downgrades;
            // otherwise the run fails with DowngradeRefused.
            if (CommandSettings.Display == Display.Full && !Bundle.DowngradesForbidden)
            {
                Dispatcher.CheckAndBeginInvoke(() =>
                {
                    Wizard.Interrupt(CreateDetectDowngradePromptView());
                });
            }
            else
            {
                Log.WriteException("Downgrade detected in non-interactive mode, and is not forced.");
            
                this.IndicateError(SDPError.DowngradeRefused);
            }
        }
        #endregion

        #endregion

        #region IWorkAlone

        /// <summary>
        /// Writes a log message to the engine log.
        /// </summary>
        protected virtual void LogCallback(string message, System.LogLevel logLevel)
        {
            // The cast keeps the numeric value, so it relies on System.LogLevel and the engine's
            // LogLevel using matching values.
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel engineLogLevel = (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel)logLevel;

            // Log calls from different threads are serialized on this instance. A logging failure
            // is swallowed so it never stops setup, and it is shown in a message box only while a
            // debugger is attached.
            lock(this)
            {
                try
                {
                    Engine.Log(engineLogLevel, message);
                }
                catch (Exception ex)
                {
                    if (Debugger.IsAttached)
                    {
                        MessageBox.Show(message + '\n' + ex.Message + '\n' + ex.StackTrace);
                    }
                }
            }
        }
        
        /// <summary>
        /// Logs the command line, working directory and versions.
        /// </summary>
        protected virtual void LogInformation()
        {
            int count = 0;

            foreach (string arg in Command.GetCommandLineArgs())
            {
                // Arguments are numbered from 1.
                Log.WriteLine("Command line arg {0}: '{1}'", ++count, arg);
            }

            Log.WriteLine("Working directory: " + Environment.CurrentDirectory);

            Log.WriteLine(" Software version: " + Bundle.Version);

            Log.WriteLine("Framework version: " + Bundle.SetupFrameworkVersion);

            // Assembly details are logged only when the bundle has a custom BA; the
            // null-conditional operators log a blank value instead of throwing.
            if (Bundle.HasCustomBA)
            {
                var baAssembly = Assembly.GetAssembly(this.GetType());

                AssemblyName baAssemblyName = baAssembly?.GetName();

                Log.WriteLine("Bootstrapper Application: " + baAssemblyName?.FullName);

                Log.WriteLine("                    File: " + baAssembly?.Location);

                Log.WriteLine("                 Version: " + baAssemblyName?.Version);
            }
        }
        #endregion

        #region Initialization

        protected virtual void InitializeSettings()
        {
            CommandSettings = new CommandSettings();

            // CommandSettings is replaced by a fresh instance initialized from this BA; everything
            // after this step reads it.
            CommandSettings.Initialize(this);
        }

        protected virtual void InitializeStringResources()
        {
            string title = ResourceStrings.GetString(Bundle.ResourceId_ProductName);

            // A missing resource string keeps the existing bundle name. The name set here becomes
            // the wizard title in InitializeWizard.
            if (title != null)
            {
                Bundle.Name = title;
            }
        }
        #endregion

        #region Resources
        /// <summary>
        /// Checks whether resources have been instantiated and if not, instantiates them.
        /// </summary>
        public virtual void EnsureResourcesExist()
        {
            // Logging is set up first so that Run's catch blocks can log the exceptions thrown
            // below.
            Log.Initialize(LogCallback, "-->", false);

            ResourceStrings.AddResourceManager(Resource.ResourceManager, true);

            // An Unknown command action or a null engine throws a plain Exception, which Run turns
            // into DefaultSetupErrorCode.
            if (Command.Action == LaunchAction.Unknown)
            {
                throw new Exception("The setup application's Command property has not been initialized.");
            }

            if (Engine == null)
            {
                throw new Exception("The setup application's Engine property has not been initialized.");
            }

            // Create singleton instances

            if (Dispatcher == null)
            {
                // CurrentDispatcher binds to the calling thread, the same thread that later runs
                // Dispatcher.Run in RunSetup.
                Dispatcher = Dispatcher.CurrentDispatcher;
            }

            if (Bundle == null)
            {
                Bundle = new BundleInfo(Engine);
            }
        }
        #endregion

        #region Run

        protected override void Run()
        {
            try
            {
                // Logging and Bundle come first because settings read them, and string resources
                // set the name the wizard uses. The concurrency lock wraps RunSetup so it is
                // released however setup ends.
                EnsureResourcesExist();

                LogInformation();

                InitializeSettings();

                InitializeStringResources();

                try
                {
                    EnterConcurrencyLock();

                    RunSetup();
                }
                finally
                {
                    LeaveConcurrencyLock();
                }
            }
            catch (Win32Exception ex)
            {
                // The native code of a Win32Exception becomes the exit code. An error view is then
                // tried, and any failure while showing it is ignored so the exit path still runs.
                Log.WriteException(ex);

                Result = ex.NativeErrorCode;

                try
                {
                    RunToError(ex.NativeErrorCode);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);

                // Any other exception exits with DefaultSetupErrorCode.
                Result = DefaultSetupErrorCode;
            }

            // Runs on every path, including error paths, before the code is passed to Engine.Quit.
            Result = FilterExitCode(Result);

            Log.WriteLine("ResultCode={0}", Result);

            Engine.Quit(Result);
        }

        protected virtual void RunSetup()
        {
            // A run resumed after a reboot refuses any action that changes the system by throwing
            // 350, which Run reports as the exit code.
            bool resumeAfterRestart = Command.Resume == ResumeType.Reboot;

            if (resumeAfterRestart && this.CommandSettings.Action.HasBehavior(SDPActionBehavior.SystemChanges))
            {
                throw new Win32Exception(350);
            }

            // With any display above None, the wizard is built, moved to its first view and shown
            // in the main window before any phase starts. The window handle is kept on Bundle.
            if (CommandSettings.Display > Display.None)
            {
                InitializeWizard();
                InitializeWizardViews_Immediate();

                Wizard.NextView();

                Window = CreateMainView(Wizard);
                Window.Show();

                Bundle.WindowHandle = Window.GetWindowHandle();

                if (CommandSettings.Action == SDPAction.NoInstall)
                {
                    Wizard.NoInstallView.Show();
                    Wizard.NoInstallView.Focus();
                }
            }

            if (CommandSettings.Action.IsDetectPhaseRequired())
            {
                // Delayed detection is not started here; OnSidegradeActionSelected starts
                // detection after an action is chosen.
                if (!CommandSettings.Action.IsDetectPhaseDelayed(Bundle))
                {
                    Detect();
                }
            }
            else if (CommandSettings.Action.IsExtractPhaseRequired())
            {
                Extract();
            }

            // Blocks this thread in the WPF message loop until the dispatcher shuts down;
            // meanwhile engine callbacks drive the phases, and afterward Run goes on to
            // Engine.Quit.
            System.Windows.Threading.Dispatcher.Run();
        }

        protected virtual void RunToError(int errorCode)
        {
            // The error UI appears only in full display outside NoInstall; every other mode exits
            // with the code alone.
            if (CommandSettings.Display == Display.Full && CommandSettings.Action != SDPAction.NoInstall)
            {
                InitializeWizard();

                Window = CreateMainView(Wizard);

                // The error view is set before the window is shown, and Dispatcher.Run keeps the
                // window up until the dispatcher shuts down.
                Wizard.Interrupt(CreateErrorView(errorCode));

                Window.Show();

                System.Windows.Threading.Dispatcher.Run();
            }
        }

        protected virtual void InitializeWizard()
        {
            // Closing the wizard closes the main window; cancelling it also stores 1602 first.
            Wizard = new Models.Wizard();

            // Event handlers

            Wizard.WizardClosed += (s, e) =>
            {
                OnWizardClosed();
            };

            Wizard.WizardCancelled += (s, e) =>
            {
                OnWizardCancelled();
            };

            // Properties 

            Wizard.Title = Bundle.Name;
        }

        protected virtual void InitializeWizardViews_Immediate()
        {
            // The detection progress view is added only when detection starts at once, which is
            // the same check RunSetup uses.
            if (CommandSettings.Action.IsDetectPhaseRequired() && !CommandSettings.Action.IsDetectPhaseDelayed(Bundle))
            {
                Wizard.AddView(new DetectProgressView());
            }

            switch (CommandSettings.Action)
            {
                case SDPAction.Install:
                    // Installing a bundle that is already installed, in full UI, first asks for an
                    // action; the choice comes back through OnSidegradeActionSelected.
                    if (Bundle.IsAlreadyInstalled && CommandSettings.Display == Display.Full)
                    {
                        Wizard.AddView(new SelectActionView(OnSidegradeActionSelected));
                    }
                    break;
                case SDPAction.About:
                    Wizard.AddView(new AboutView());
                    break;
                case SDPAction.Extract:
                case SDPAction.ExtractInf:
                case SDPAction.ExtractMup:
                    Wizard.AddView(new ExtractProgressView());
                    break;
                case SDPAction.Help:
                    Wizard.AddView(new HelpView());
                    break;
                case SDPAction.NoInstall:
                    InitializeWizardViews_NoInstall();
                    break;
                default:
                    break;
            }
        }

        protected virtual void InitializeWizardViews_PlanComplete()
        {
            // The views are added through the dispatcher, because this runs from the plan-complete
            // callback.
            Dispatcher.CheckAndInvoke(() =>
            {
                switch (CommandSettings.Action)
                {
                    case SDPAction.Install:
                        if (CommandSettings.Display == Display.Full)
                        {
                            Wizard.AddView(new IntroView());

                            if (Bundle.CommonUI_License)
                            {
                                Wizard.AddView(new LicenseView());
                            }

                            if (Bundle.CommonUI_Readme)
                            {
                                Wizard.AddView(new ReadmeView());
                            }

                            if (Bundle.CommonUI_Destination)
                            {
                                Wizard.AddView(new DestinationView());
                            }

                            if (Bundle.CommonUI_FeatureTree)
                            {
                                Wizard.AddView(new FeatureTreeView(Bundle.Packages));
                            }

                            // Install and Modify confirm through ReplanAndApply, so choices made
                            // in earlier views take effect through a second plan. Repair and
                            // Uninstall apply directly from the intro view.
                            Wizard.AddView(new ConfirmationView()
                            {
                                NextAction = ReplanAndApply,
                                NextActionRequiresElevation = true,
                                NextActionText = Resource.Button_Install
                            });
                        }

                        // In passive mode this progress view is the only one added after planning.
                        Wizard.AddView(new ApplyProgressView());

                        break;
                    case SDPAction.Modify:
                        if (CommandSettings.Display == Display.Full)
                        {
                            Wizard.AddView(new IntroView());
                            
                            if (Bundle.CommonUI_FeatureTree)
                            {
                                Wizard.AddView(new FeatureTreeView(Bundle.Packages));
                            }

                            Wizard.AddView(new ConfirmationView()
                            {
                                NextAction = ReplanAndApply,
                                NextActionRequiresElevation = true,
                                NextActionText = Resource.Button_Modify
                            });
                        }

                        Wizard.AddView(new ApplyProgressView());

                        break;
                    case SDPAction.Repair:
                        if (CommandSettings.Display == Display.Full)
                        {
                            Wizard.AddView(new IntroView()
                            {
                                NextAction = Apply,
                                NextActionRequiresElevation = true,
                                NextActionText = Resource.Button_Repair
                            });
                        }

                        Wizard.AddView(new ApplyProgressView());

                        break;
                    case SDPAction.Uninstall:
                        if (CommandSettings.Display == Display.Full)
                        {
                            Wizard.AddView(new IntroView()
                            {
                                NextAction = Apply,
                                NextActionRequiresElevation = true,
                                NextActionText = Resource.Button_Uninstall
                            });
                        }

                        Wizard.AddView(new ApplyProgressView());

                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// Adds every view of the wizard so that they can be browsed without installing.
        /// </summary>
        protected virtual void InitializeWizardViews_NoInstall()
        {
            // Every view is built up front, including one error view per resource message and one
            // per listed OS error, so they can all be browsed without running any phase.
            Wizard.NoInstallView = new NoInstallView(Wizard);

            Wizard.AddView(new HelpView());

            // Standard installation process views

            Wizard.AddView(new DetectProgressView());
            Wizard.AddView(new DowngradePromptView());

            Wizard.AddView(new SelectActionView());
            Wizard.AddView(new IntroView(SDPAction.Install));
            Wizard.AddView(new IntroView(SDPAction.Uninstall));
            Wizard.AddView(new IntroView(SDPAction.Modify));
            Wizard.AddView(new IntroView(SDPAction.Repair));

            if (Bundle.CommonUI_License)
            {
                Wizard.AddView(new LicenseView());
            }

            if (Bundle.CommonUI_Readme)
            {
                Wizard.AddView(new ReadmeView());
            }

            if (Bundle.CommonUI_Destination)
            {
                Wizard.AddView(new DestinationView());
            }

            if (Bundle.CommonUI_FeatureTree)
            {
                Wizard.AddView(new FeatureTreeView(Bundle.Packages));
            }

            Wizard.AddView(new ApplyProgressView());
            Wizard.AddView(new FinishView(SDPAction.Install));
            Wizard.AddView(new FinishView(SDPAction.Uninstall));
            Wizard.AddView(new FinishView(SDPAction.Modify));
            Wizard.AddView(new FinishView(SDPAction.Repair));
            Wizard.AddView(new RestartView());

            // Extraction process views

            Wizard.AddView(new ExtractProgressView());
            Wizard.AddView(new FinishView(SDPAction.Extract));

            Wizard.AddView(new CancelSetupView());

            // Error views

            InitializeWizardViews_NoInstall_ErrorMessages();

            InitializeWizardViews_NoInstall_ErrorMessages_FromOS();
        }

        protected virtual void InitializeWizardViews_NoInstall_ErrorMessages()
        {
            string indicator = "ErrorMessage_";
            int errorCode;

            // Find all resources that start with "ErrorMessage_" and add a corresponding error view based on its error code

            foreach (string resourceKey in ResourceStrings.FindStringsByKey(key => key.StartsWith(indicator)).Keys)
            {
                // A key ErrorMessage_1234 adds the error view for 1234; keys whose suffix is not
                // an integer are skipped.
                if (Int32.TryParse(resourceKey.Substring(indicator.Length), out errorCode))
                {
                    Wizard.AddView(CreateErrorView(errorCode));
                }
            }
        }

        protected virtual void InitializeWizardViews_NoInstall_ErrorMessages_FromOS()
        {
            List<int> standardErrorCodes = new List<int>(){
                2,
                16,
                87,
                Int32.MaxValue
            };

            InterruptingView viewModelToCreate;

            foreach (int errorCode in standardErrorCodes)
            {
                // A listed code gets an error view with OS text only when no ErrorMessage_
                // resource exists for it, so no code appears twice; its NoInstall name marks the
                // view as using OS text.
                if(!ResourceStrings.FindStringsByKey(key => key == "ErrorMessage_" + errorCode.ToString()).Any())
                {
                    viewModelToCreate = CreateErrorView(errorCode);
                    viewModelToCreate.NoInstallViewName = "Error (message text from OS): " + errorCode.ToString();
                    Wizard.AddView(viewModelToCreate);
                }
            }
        }

        protected virtual void OnWizardClosed()
        {
            Window.Close();
        }

        protected virtual void OnWizardCancelled()
        {
            // Stored before the window closes, so the run exits with a code that IsCancelled
            // treats as cancellation.
            Result = 1602;

            Window.Close();
        }

        /// <summary>
        /// Maps exit codes that MUP does not accept to the default setup error code.
        /// </summary>
        protected virtual int FilterExitCode(int exitCode)
        {
            // CommandSettings can still be null when Run failed before InitializeSettings, and
            // then the code passes through unchanged. With MUP behavior on, 3010 is kept and 1618
            // becomes 1603.
            if (CommandSettings != null && CommandSettings.MupBehavior)
            {
                if (MupMappableExitCodes.Contains(exitCode))
                {
                    return exitCode;
                }

                Log.WriteLine("Unsupported exit code for MUP behavior '{0}', defaulting to exit code '{1}'.", exitCode, DefaultSetupErrorCode);

                return DefaultSetupErrorCode;
            }

            return exitCode;
        }

        protected virtual void OnSidegradeActionSelected(SDPAction action)
        {
            // Only sidegrade actions are accepted, and the chosen action replaces
            // CommandSettings.Action for the rest of the run.
            if (!action.IsSidegradeAction())
            {
                throw new NotImplementedException("The sidegrade action is not supported: " + action.ToString());
            }

            CommandSettings.Action = action;

            // Detection that was held back until now gets its own progress view before it starts;
            // NextView then moves the wizard forward.
            if (CommandSettings.Action.IsDetectPhaseRequired())
            {
                Wizard.AddView(this.CreateDetectProgressView());

                Detect();
            }

            Wizard.NextView();
        }
        #endregion

        #region Initialization Helper Methods

        /// <summary>
        /// These factory methods let a derived BA substitute its own window and views wherever the
        /// base flow needs a main, error, finish, restart, detect-progress or downgrade-prompt
        /// view.
        /// </summary>
        protected virtual Window CreateMainView(Wizard wizard)
        {
            return new MainView(wizard);
        }

        protected virtual InterruptingView CreateErrorView(int errorCode)
        {
            return new ErrorView(errorCode);
        }

        protected virtual View CreateFinishView()
        {
            return new FinishView();
        }

        protected virtual View CreateRestartView()
        {
            return new RestartView();
        }

        protected virtual View CreateDetectProgressView()
        {
            return new DetectProgressView();
        }

        protected virtual InterruptingView CreateDetectDowngradePromptView()
        {
            return new DowngradePromptView();
        }

        protected virtual InterruptingView CreateModalInputView(ErrorEventArgs args)
        {
            return new ModalInputView(args);
        }

        public virtual void LaunchApprovedExe()
        {
            // The executable id and arguments come from bundle settings. Completion arrives in
            // OnLaunchApprovedExeComplete, which shuts down.
            Engine.LaunchApprovedExe(Window.GetWindowHandle(), Bundle.LaunchApplicationExeId, Bundle.LaunchApplicationArgs);
        }

        protected override void OnLaunchApprovedExeComplete(LaunchApprovedExeCompleteArgs args)
        {
            base.OnLaunchApprovedExeComplete(args);

            ShutdownDispatcher();
        }

        private void ShutdownDispatcher()
        {
            // With visible UI the wizard is closed through the dispatcher. With no UI the
            // dispatcher itself shuts down, which ends Dispatcher.Run in RunSetup.
            if (CommandSettings.Display >= Display.Passive)
            {
                Dispatcher.CheckAndBeginInvoke(() =>
                {
                    Wizard.Close();
                });
            }
            else
            {
                Dispatcher.InvokeShutdown();
            }
        }

        protected override void OnShutdown(ShutdownEventArgs args)
        {
            // Restart Never outside full UI suppresses any restart. Otherwise a RebootInitiated
            // result forces a restart, while a restart the engine asks for without that result is
            // logged as an error but left as it is.
            if (CommandSettings.Restart == Restart.Never && CommandSettings.Display != Display.Full)
            {
                args.Result = BootstrapperResult.None;
            }
            else if (Result == Win32Error.RebootInitiated)
            {
                args.Result = BootstrapperResult.Restart;
            }
            else if (args.Result == BootstrapperResult.Restart)
            {
                Log.WriteException(new Exception(" Error: args.Result == Result.Restart && this.Result != Win32Error.RebootInitiated"));
            }

            base.OnShutdown(args);
        }
        #endregion
    }
}

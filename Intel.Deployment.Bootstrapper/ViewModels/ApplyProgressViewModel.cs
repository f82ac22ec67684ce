/*
 * Mirrors the engine's apply phase into bindable properties. Outside design mode the constructor
 * subscribes four engine callbacks, and each handler takes ProgressMutex before it updates the
 * current package name, the action message, the overall percentage or the cancel flag. Every
 * handler answers the engine through e.Result and returns Cancel once IsProgressCancelled is set.
 * CanCancel starts true and is cleared only when the last executing package reaches its
 * InstallFinalize action; nothing in this class sets it back.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Linq;
using System.Windows;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ApplyProgressViewModel : ProgressViewModel
    {
        public static readonly DependencyProperty PackageDisplayNameProperty = DO.DependencyPropertyRegister<ApplyProgressViewModel, string>("PackageDisplayName");
        /// <summary>
        /// Defaults to true, so cancelling is offered until CheckCancelability clears it.
        /// </summary>
        public static readonly DependencyProperty CanCancelProperty = DO.DependencyPropertyRegister<ApplyProgressViewModel, bool>("CanCancel", true);

        public ApplyProgressViewModel()
        {
            if (!IsInDesignMode)
            {
                BA.Current.ExecutePackageBegin += ExecutePackageBegin;
                BA.Current.ExecuteMsiMessage += ExecuteMsiMessage;
                BA.Current.ExecuteProgress += ApplyExecuteProgress;
                BA.Current.Progress += ApplyProgress;
            }
        }

        public string PackageDisplayName
        {
            get { return this.GetValueThreadSafe(PackageDisplayNameProperty); }
            set { this.SetValueThreadSafe(PackageDisplayNameProperty, value); }
        }

        public bool CanCancel
        {
            get { return this.GetValueThreadSafe(CanCancelProperty); }
            set { this.SetValueThreadSafe(CanCancelProperty, value); }
        }

        #region EventRegistrations

        private void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            lock (ProgressMutex)
            {
                // A related bundle being removed is not among the packages, and shows no name.
                Package package = Bundle.Packages.ContainsKey(e.PackageId) ? Bundle.Packages[e.PackageId] : null;
                // Packages hidden from the UI clear the name rather than keep the previous
                // package's name.
                PackageDisplayName = package != null && package.DisplayInUI ? package.DisplayName : string.Empty;
                // Reset so the previous package's last action text does not carry over to the new
                // package.
                Message = string.Empty;
                e.Result = IsProgressCancelled ? Result.Cancel : Result.Ok;
            }
        }

        private void ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            lock (ProgressMutex)
            {
                // Runs on every MSI message, whatever its type, before the message text is
                // considered.
                CheckCancelability(e);
                if (e.MessageType == InstallMessage.ActionStart)
                {
                    Message = e.Message;
                }

                e.Result = IsProgressCancelled ? Result.Cancel : Result.Ok;
            }
        }

        private void CheckCancelability(ExecuteMsiMessageEventArgs e)
        {
            // LastOrDefault follows the dictionary's enumeration order and picks the last package
            // whose execute action is not None. When no package will run, the default KeyValuePair
            // has a null Value, so package is null.
            Package package = Bundle.Packages.LastOrDefault(pkg => pkg.Value.Execute != ActionState.None).Value;
            if (package != null)
            {
                // Only the ActionStart of InstallFinalize inside that final package disables
                // cancel; e.Data[0] carries the action name, and the Count check guards an empty
                // list. Example: with packages A and B both executing, B's InstallFinalize clears
                // CanCancel but A's does not.
                if (package.Id == e.PackageId && e.MessageType == InstallMessage.ActionStart && e.Data.Count > 0 && e.Data[0] == "InstallFinalize")
                {
                    CanCancel = false;
                }
            }
        }

        private void ApplyProgress(object sender, ProgressEventArgs e)
        {
            lock (ProgressMutex)
            {
                // Both progress callbacks write the same Progress property with the engine's
                // overall percentage.
                Progress = e.OverallPercentage;
                e.Result = IsProgressCancelled ? Result.Cancel : Result.Ok;
            }
        }

        private void ApplyExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            lock (ProgressMutex)
            {
                Progress = e.OverallPercentage;
                // In embedded display mode the parent also receives the per-package percentage and
                // the overall percentage, which is truncated to an int.
                if (BA.Current.CommandSettings.Display == Display.Embedded)
                {
                    Engine.SendEmbeddedProgress(e.ProgressPercentage, (int)Progress);
                }

                e.Result = IsProgressCancelled ? Result.Cancel : Result.Ok;
            }
        }

        #endregion EventRegistrations
    }
}

/*
 * Backs the final page. Setting Action decides whether the page shows extraction or installation
 * state and picks the closing message; when the command line requested NoInstall, it also decides
 * whether the product may be launched. The Close command then either launches the approved
 * executable or closes the wizard, depending on Bundle.LaunchApplication. A separate command opens
 * the extraction folder in the file explorer.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Windows;
using System.Windows.Input;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class FinishViewModel : ResultViewModel
    {
        public static readonly DependencyProperty ActionProperty = DO.DependencyPropertyRegister<FinishViewModel, SDPAction>("Action", SDPAction.Unknown,
            o => o.OnActionChanged);
        public static readonly DependencyProperty ExtractingProperty = DO.DependencyPropertyRegister<FinishViewModel, bool>("Extracting", false,
            o => o.OnExtractingChanged);
        /// <summary>
        /// Defaults to true while Extracting defaults to false, matching the default branch of
        /// OnActionChanged.
        /// </summary>
        public static readonly DependencyProperty InstallingProperty = DO.DependencyPropertyRegister<FinishViewModel, bool>("Installing", true,
            o => o.OnInstallingChanged);
        public static readonly DependencyProperty ViewExtractLocationCommandProperty = DependencyProperty.Register("ViewExtractLocationCommand", typeof(ICommand), typeof(FinishViewModel), new PropertyMetadata(null));

        public FinishViewModel()
        {
            if (!IsInDesignMode)
            {
                ViewExtractLocationCommand = new RelayCommand(OpenExtractLocation);
                Action = CommandSettings.Current.Action;
            }
        }

        public FinishViewModel(SDPAction action)
        {
            ViewExtractLocationCommand = new RelayCommand(OpenExtractLocation);
            Action = action;
        }

        public SDPAction Action
        {
            get { return this.GetValueThreadSafe(ActionProperty); }
            set { this.SetValueThreadSafe(ActionProperty, value); }
        }

        public bool Extracting
        {
            get { return this.GetValueThreadSafe(ExtractingProperty); }
            set { this.SetValueThreadSafe(ExtractingProperty, value); }
        }

        public bool Installing
        {
            get { return this.GetValueThreadSafe(InstallingProperty); }
            set { this.SetValueThreadSafe(InstallingProperty, value); }
        }

        protected virtual void OnActionChanged(SDPAction action)
        {
            switch (action)
            {
                // All three extract variants switch the page into extraction mode.
                case SDPAction.Extract:
                case SDPAction.ExtractInf:
                case SDPAction.ExtractMup:
                    Extracting = true;
                    Installing = false;
                    break;
                default:
                    Extracting = false;
                    Installing = true;
                    break;
            }

            // GetMessage throws ArgumentOutOfRangeException for any action not listed there,
            // including NoInstall. In that case the two flags above are already set, but the
            // launch settings below are not touched.
            Message = GetMessage(action);

            // Checks the global command-line action rather than the argument. Only in a NoInstall
            // run are the launch settings changed, and launching is then enabled only when this
            // page's action is Install; in any other run the bundle's values are left as they are.
            if (CommandSettings.Current.Action == SDPAction.NoInstall)
            {
                Bundle.LaunchApplicationUIEnabled = action == SDPAction.Install;
                Bundle.LaunchApplication = action == SDPAction.Install;
            }
        }

        protected virtual void OnExtractingChanged(bool extracting)
        {
        }

        protected virtual void OnInstallingChanged(bool installing)
        {
        }

        protected override void UpdateCommands()
        {
            base.UpdateCommands();
            // Replaces the CloseCommand that the base call just set up.
            CloseCommand = new RelayCommand(() =>
            {
                if (Bundle.LaunchApplication)
                {
                    BA.Current.LaunchApprovedExe();
                }
                else
                {
                    Wizard.Close();
                }
            });
        }

        protected void OpenExtractLocation()
        {
            // Opens the extraction path from the global command settings, not a per-page value.
            Helper.LaunchExplorer(CommandSettings.Current.ExtractPath);
        }

        private static string GetMessage(SDPAction action)
        {
            switch (action)
            {
                case SDPAction.Install:
                    return Resource.FinishView_Message_Product_Install;
                case SDPAction.Modify:
                    return Resource.FinishView_Message_Product_Modify;
                case SDPAction.Repair:
                    return Resource.FinishView_Message_Product_Repair;
                case SDPAction.Uninstall:
                    return Resource.FinishView_Message_Product_Uninstall;
                case SDPAction.Extract:
                case SDPAction.ExtractInf:
                case SDPAction.ExtractMup:
                    return Resource.FinishView_Message_Extract;
                default:
                    // Also reached for Unknown, the default value of the Action property.
                    throw new ArgumentOutOfRangeException("action");
            }
        }

        public ICommand ViewExtractLocationCommand
        {
            get { return this.GetValueThreadSafe(ViewExtractLocationCommandProperty); }
            set { this.SetValueThreadSafe(ViewExtractLocationCommandProperty, value); }
        }
    }
}

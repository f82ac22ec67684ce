/*
 * Code-behind for the welcome page: it picks an intro message by action and wraps it in a
 * BaseViewModel for the InteractiveView base. Constructors without an action read
 * CommandSettings.Current.Action. Constructors with an action use that action and append it to
 * NoInstallViewName. GetMessage is static because it is called inside the base constructor
 * arguments, where instance members cannot be used yet.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Security;

namespace Intel.Deployment.Bootstrapper.Views
{
    [NoInstallViewName("Welcome")]
    public partial class IntroView : InteractiveView
    {
        public IntroView()
            : base(new BaseViewModel() { Message = GetMessage(CommandSettings.Current.Action) })
        {
            InitializeComponent();
        }

        public IntroView(Wizard wizard)
            : base(new BaseViewModel() { Message = GetMessage(CommandSettings.Current.Action), Wizard = wizard })
        {
            InitializeComponent();
        }

        public IntroView(SDPAction action)
            : base(new BaseViewModel() { Message = GetMessage(action) })
        {
            // Uses " - " as the separator, so an Uninstall view's name ends in " - Uninstall".
            NoInstallViewName += " - " + action.ToString();
            InitializeComponent();
        }

        public IntroView(Wizard wizard, SDPAction action)
            : base(new BaseViewModel() { Message = GetMessage(action), Wizard = wizard })
        {
            NoInstallViewName += " - " + action.ToString();
            InitializeComponent();
        }

        private static string GetMessage(SDPAction action)
        {
            switch (action)
            {
                case SDPAction.Install:
                    // For Install, a non-null InstalledVersion on the bundle means a version
                    // already exists, so the update message is shown; otherwise the first-install
                    // message is shown.
                    if (BA.Current.Bundle.InstalledVersion == null)
                        return Resource.IntroView_InstallMessage;
                    else
                        return Resource.IntroView_UpdateMessage;
                case SDPAction.Modify:
                    return Resource.IntroView_ModifyMessage;
                case SDPAction.Repair:
                    return Resource.IntroView_RepairMessage;
                case SDPAction.Uninstall:
                    return Resource.IntroView_UninstallMessage;
                // Any action other than the four handled throws here, so constructing the view
                // with such an action fails inside the base constructor call.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}

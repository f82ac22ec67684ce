/*
 * Code-behind for an interrupting page built from an ErrorEventArgs: the constructors wrap the
 * args in a ModalInputViewModel and add the error code to the view name. The static checks and
 * GetResult forward to the view model.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper.Views
{
    [NoInstallViewName("User Input")]
    public partial class ModalInputView : InterruptingView
    {
        public ModalInputView(ErrorEventArgs e)
            : base(new ModalInputViewModel(e))
        {
            NoInstallViewName += " " + e.ErrorCode.ToString();
            InitializeComponent();
        }

        public ModalInputView(Wizard wizard, ErrorEventArgs e)
            : base(new ModalInputViewModel(e) { Wizard = wizard })
        {
            NoInstallViewName += " " + e.ErrorCode.ToString();
            InitializeComponent();
        }

        internal static bool IsRequired(ErrorEventArgs e) { return ModalInputViewModel.IsRequired(e); }

        internal static bool IsRetryAllowed(ErrorEventArgs e) { return ModalInputViewModel.IsRetryAllowed(e); }

        /// <summary>
        /// Returns Result.None when ViewModel is not a ModalInputViewModel, because the as-cast
        /// then yields null.
        /// </summary>
        internal Result GetResult() { return (ViewModel as ModalInputViewModel)?.GetResult() ?? Result.None; }
    }
}

/*
 * Code-behind for the error page: both constructors need the error code, which goes to the new
 * ErrorViewModel, and the second one also sets its Wizard.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class ErrorView : InterruptingView
    {
        public ErrorView(int errorCode)
            : base(new ErrorViewModel(errorCode))
        {
            InitializeComponent();
        }

        public ErrorView(Wizard wizard, int errorCode)
            : base(new ErrorViewModel(errorCode) { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

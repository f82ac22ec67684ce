/*
 * Code-behind for the cancel prompt: each constructor gives the InterruptingView base a new
 * CancelSetupViewModel, the second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class CancelSetupView : InterruptingView
    {
        public CancelSetupView()
            : base(new CancelSetupViewModel())
        {
            InitializeComponent();
        }

        public CancelSetupView(Wizard wizard)
            : base(new CancelSetupViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the confirmation page: each constructor gives the InteractiveView base a new
 * ConfirmationViewModel, the second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class ConfirmationView : InteractiveView
    {
        public ConfirmationView()
            : base(new ConfirmationViewModel())
        {
            InitializeComponent();
        }

        public ConfirmationView(Wizard wizard)
            : base(new ConfirmationViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

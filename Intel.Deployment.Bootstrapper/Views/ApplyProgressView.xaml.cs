/*
 * Code-behind for the apply progress page: each constructor gives the ProgressView base a new
 * ApplyProgressViewModel, the second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class ApplyProgressView : ProgressView
    {
        public ApplyProgressView()
            : base(new ApplyProgressViewModel())
        {
            InitializeComponent();
        }

        public ApplyProgressView(Wizard wizard)
            : base(new ApplyProgressViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

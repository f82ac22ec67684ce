/*
 * Code-behind for the detect progress page: each constructor gives the ProgressView base a new
 * DetectProgressViewModel, the second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class DetectProgressView : ProgressView
    {
        public DetectProgressView()
            : base(new DetectProgressViewModel())
        {
            InitializeComponent();
        }

        public DetectProgressView(Wizard wizard)
            : base(new DetectProgressViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

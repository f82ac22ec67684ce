/*
 * Code-behind for the extract progress page: each constructor gives the ProgressView base a new
 * ExtractProgressViewModel, the second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class ExtractProgressView : ProgressView
    {
        public ExtractProgressView()
            : base(new ExtractProgressViewModel())
        {
            InitializeComponent();
        }

        public ExtractProgressView(Wizard wizard)
            : base(new ExtractProgressViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

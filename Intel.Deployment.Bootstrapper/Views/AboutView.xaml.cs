/*
 * Code-behind for the about page: each constructor hands the base View a new AboutViewModel, the
 * second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class AboutView : View
    {
        public AboutView()
            : base(new AboutViewModel())
        {
            InitializeComponent();
        }

        public AboutView(Wizard wizard)
            : base(new AboutViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the help page: each constructor hands the base View a new HelpViewModel, the
 * second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class HelpView : View
    {
        public HelpView()
            : base(new HelpViewModel())
        {
            InitializeComponent();
        }

        public HelpView(Wizard wizard)
            : base(new HelpViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the completion page: every constructor creates a FinishViewModel, optionally
 * from an action, sets the wizard through an object initializer when one is given, and passes the
 * model to the View base before loading the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    [NoInstallViewName("Completion")]
    public partial class FinishView : View
    {
        public FinishView()
            : base(new FinishViewModel())
        {
            InitializeComponent();
        }

        public FinishView(Wizard wizard)
            : base(new FinishViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }

        public FinishView(SDPAction action)
            : base(new FinishViewModel(action))
        {
            // Runs after the base constructor and appends the action after one space, so for
            // Repair the name ends in " Repair".
            NoInstallViewName += " " + action.ToString();
            InitializeComponent();
        }

        public FinishView(Wizard wizard, SDPAction action)
            : base(new FinishViewModel(action) {Wizard = wizard})
        {
            NoInstallViewName += " " + action.ToString();
            InitializeComponent();
        }
    }
}

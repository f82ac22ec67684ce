/*
 * Code-behind for the destination page: the wizard goes into the DestinationViewModel constructor,
 * not a Wizard property, and the parameterless constructor builds one without it.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class DestinationView : InteractiveView
    {
        public DestinationView()
            : base(new DestinationViewModel())
        {
            InitializeComponent();
        }

        public DestinationView(Wizard wizard)
            : base(new DestinationViewModel(wizard))
        {
            InitializeComponent();
        }
    }
}

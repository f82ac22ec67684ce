/*
 * Code-behind for the restart page: each constructor hands the base View a new RestartViewModel,
 * the second one with its Wizard set, then loads the XAML.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class RestartView : View
    {
        public RestartView()
            : base(new RestartViewModel())
        {
            InitializeComponent();
        }

        public RestartView(Wizard wizard)
            : base(new RestartViewModel() { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

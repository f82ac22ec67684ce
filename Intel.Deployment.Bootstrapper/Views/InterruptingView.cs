/*
 * Marks a wizard page as temporary; outside NoInstall, Wizard removes it when navigation leaves
 * it.
 */
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views {
    public class InterruptingView : InteractiveView {
        public InterruptingView() : base() { }

        public InterruptingView(BaseViewModel viewModel) : base(viewModel) { }
    }
}

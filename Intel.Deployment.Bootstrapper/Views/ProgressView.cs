/*
 * A page type that Wizard uses for its detection and apply views.
 */
namespace Intel.Deployment.Bootstrapper.Views {
    public class ProgressView : View {
        public ProgressView() : base() { }

        public ProgressView(ViewModels.BaseViewModel viewModel) : base(viewModel) { }
    }
}

using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class DowngradePromptView : InterruptingView
    {
        /// <summary>
        /// Asks whether to install over a newer version. Yes goes on as a forced downgrade does;
        /// no ends the setup with <see cref="SDPError.DowngradeRefused"/>.
        /// </summary>
        public DowngradePromptView()
            : base(new BaseViewModel(ResourceStrings.GetString(SDPError.ResourceIdErrorMessageIndicator + SDPError.DowngradeDetected)))
        {
            InitializeComponent();
        }

        private void No_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BA.Current.Result = SDPError.DowngradeRefused;
            Wizard.Close();
        }
    }
}

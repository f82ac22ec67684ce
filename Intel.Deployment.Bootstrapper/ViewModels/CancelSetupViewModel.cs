/*
 * Backs a cancel confirmation dialog with two commands that are rebuilt whenever the base class
 * refreshes its commands: "No" reuses BackCommand, and "Yes" calls Wizard.Cancel.
 */
using System.Windows;
using System.Windows.Input;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class CancelSetupViewModel : BaseViewModel
    {
        public static readonly DependencyProperty CancelNoCommandProperty = DependencyProperty.Register("CancelNoCommand", typeof(ICommand), typeof(CancelSetupViewModel), new PropertyMetadata(null));
        public static readonly DependencyProperty CancelYesCommandProperty = DependencyProperty.Register("CancelYesCommand", typeof(ICommand), typeof(CancelSetupViewModel), new PropertyMetadata(null));

        public CancelSetupViewModel()
        {
        }

        protected override void UpdateCommands()
        {
            // Called first so that BackCommand is already current when it is copied below.
            base.UpdateCommands();
            CancelNoCommand = BackCommand;
            // With no wizard attached, the Yes command is null and the bound button has nothing to
            // run.
            CancelYesCommand = Wizard == null ? null : new RelayCommand(Wizard.Cancel);
        }

        public ICommand CancelNoCommand
        {
            get { return this.GetValueThreadSafe(CancelNoCommandProperty); }
            set { this.SetValueThreadSafe(CancelNoCommandProperty, value); }
        }

        public ICommand CancelYesCommand
        {
            get { return this.GetValueThreadSafe(CancelYesCommandProperty); }
            set { this.SetValueThreadSafe(CancelYesCommandProperty, value); }
        }
    }
}

/*
 * Result page that offers to restart now or later. Each command stores an exit result in
 * BA.Current.Result and then closes the wizard; log location and the view-logs command come from
 * ResultViewModel.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class RestartViewModel : ResultViewModel
    {
        #region Constructors

        public RestartViewModel()
            : base()
        {
            this.RestartNowCommand = new RelayCommand(this.DoRestartInitiated);
            this.RestartLaterCommand = new RelayCommand(this.DoRestartRequired);
        }

        #endregion

        #region Private Methods

        private void DoRestartInitiated()
        {
            // Restart now records Win32Error.RebootInitiated, stored before Close so the result is
            // already set when the wizard closes.
            BA.Current.Result = Win32Error.RebootInitiated;
            this.Wizard.Close();
        }

        private void DoRestartRequired()
        {
            // Restart later records 3010 and otherwise matches restart now.
            BA.Current.Result = 3010; // ERROR_SUCCESS_REBOOT_REQUIRED
            this.Wizard.Close();
        }

        #endregion

        /// <summary>
        /// Gets or sets the Yes Restart Command.
        /// </summary>
        public ICommand RestartNowCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(RestartViewModel.RestartNowCommandProperty); }
            set { this.SetValueThreadSafe(RestartViewModel.RestartNowCommandProperty, value); }
        }
        /// <summary>
        /// Registered directly with DependencyProperty.Register, owned by RestartViewModel, with no
        /// default value or change callback.
        /// </summary>
        public static readonly DependencyProperty RestartNowCommandProperty =
            DependencyProperty.Register("RestartNowCommand", typeof(ICommand), typeof(RestartViewModel));

        /// <summary>
        /// Gets or sets the No Restart Command.
        /// </summary>
        public ICommand RestartLaterCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(RestartViewModel.RestartLaterCommandProperty); }
            set { this.SetValueThreadSafe(RestartViewModel.RestartLaterCommandProperty, value); }
        }
        public static readonly DependencyProperty RestartLaterCommandProperty =
            DependencyProperty.Register("RestartLaterCommand", typeof(ICommand), typeof(RestartViewModel));

    }
}

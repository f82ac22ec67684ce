/*
 * Base for result pages. It resolves the bundle's log file to an absolute path at construction and
 * offers ViewLogsCommand, which passes that path to Helper.LaunchExplorer.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ResultViewModel : FeatureTreeViewModel
    {
        public string LogLocation
        {
            get { return (string)this.GetValueThreadSafe(ResultViewModel.LogLocationProperty); }
            set { this.SetValueThreadSafe(ResultViewModel.LogLocationProperty, value); }
        }
        public static readonly DependencyProperty LogLocationProperty = 
            DO.DependencyPropertyRegister<ResultViewModel, string>("LogLocation", string.Empty, o => o.OnLogLocationChanged);

        /// <summary>
        /// Gets or sets the View Log Command.
        /// </summary>
        public ICommand ViewLogsCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ResultViewModel.ViewLogsCommandProperty); }
            set { this.SetValueThreadSafe(ResultViewModel.ViewLogsCommandProperty, value); }
        }
        public static readonly DependencyProperty ViewLogsCommandProperty = DependencyProperty.Register("ViewLogsCommand", typeof(ICommand), typeof(ResultViewModel));

        #region Constructors

        public ResultViewModel()
            : base()
        {
            this.ViewLogsCommand = new RelayCommand(this.OpenLogLocation);

            if (!this.IsInDesignMode)
            {
                try
                {
                    // Path.GetFullPath resolves a relative log name against the current directory.
                    // If it throws, for example on an empty or invalid path, the error is logged
                    // and LogLocation keeps the string.Empty given at registration.
                    this.LogLocation = Path.GetFullPath(this.Bundle.LogFile);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex);
                }
            }
        }

        #endregion Constructors

        #region Protected Methods

        /// <summary>
        /// Empty hook handed to the LogLocation registration for subclasses to override.
        /// </summary>
        protected virtual void OnLogLocationChanged(string logLocation)
        {
        }

        protected void OpenLogLocation()
        {
            // Uses whatever LogLocation holds when pressed, including the registration default if
            // resolution failed.
            Helper.LaunchExplorer(this.LogLocation);
        }

        #endregion Protected Methods
    }
}

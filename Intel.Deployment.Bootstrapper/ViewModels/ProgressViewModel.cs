/*
 * Base for progress views: Progress is a double dependency property read and written through
 * GetValueThreadSafe, and CancelProgressCommand, wired in the constructor, reports a cancel. A
 * cancel press sets IsProgressCancelled and then raises ProgressCancelled, giving other code a
 * flag to read and an event to handle.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public abstract class ProgressViewModel : BaseViewModel
    {
        /// <summary>
        /// Gets or sets the progress percentage.
        /// </summary>
        public double Progress
        {
            get { return (double)this.GetValueThreadSafe(ProgressProperty); }
            set { this.SetValueThreadSafe(ProgressProperty, value); }
        }
        public static readonly DependencyProperty ProgressProperty =
            DO.DependencyPropertyRegister<ProgressViewModel, double>("Progress", default(double), o => o.OnProgressChanged);


        /// <summary>
        /// Gets or sets the Cancel Command.
        /// </summary>
        public ICommand CancelProgressCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ProgressViewModel.CancelProgressCommandProperty); }
            set { this.SetValueThreadSafe(ProgressViewModel.CancelProgressCommandProperty, value); }
        }
        public static readonly DependencyProperty CancelProgressCommandProperty =
            DO.DependencyPropertyRegister<ProgressViewModel, ICommand>("CancelProgressCommand");

        #region Constructors

        public ProgressViewModel()
            : base()
        {
            this.IsProgressCancelled = false;
            this.CancelProgressCommand = new RelayCommand(this.OnProgressCancelled);
        }

        #endregion

        #region Protected Vars

        /// <summary>
        /// Volatile because the command sets it while other code may read it on another thread;
        /// nothing here resets it to false.
        /// </summary>
        protected volatile bool IsProgressCancelled;

        protected object ProgressMutex
        {
            // Each read calls Engine.GetProgressMutex() anew rather than caching the object.
            get { return this.Engine.GetProgressMutex(); }
        }

        #endregion

        #region Virtual Methods

        /// <summary>
        /// Hook passed to the Progress registration for subclasses; the base ignores the value.
        /// </summary>
        protected virtual void OnProgressChanged(double newValue)
        {
            // default nothing
        }

        protected virtual void OnProgressCancelled()
        {
            // The flag is set before the event fires, so handlers already see IsProgressCancelled
            // as true.
            this.IsProgressCancelled = true;

            // Copying the delegate to a local keeps a handler removed on another thread from
            // turning the null check into a null call.
            EventHandler handler = this.ProgressCancelled;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Public Events

        public event EventHandler ProgressCancelled;

        #endregion

    }
}

/*
 * Turns a WiX error callback into a modal choice. The constructor copies the error message, wires
 * one command per button and shows the buttons selected by the low four bits of UIHint. Each
 * command only records its Result in a volatile field, while GetResult blocks its caller, polling
 * that field every 100 ms. It returns the first result seen, or Result.None once CancelWaiting has
 * been called. IsRequired tells callers beforehand whether the constructor will accept the hint,
 * and IsRetryAllowed whether Retry can be answered.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    /// <summary>
    /// Helper viewmodel that is used to display a modal dialog and block the current calling thread 
    /// until the dialog is either accepted or cancelled.
    /// </summary>
    public class ModalInputViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets whether the OK button should be visibility.
        /// </summary>
        public Visibility OkButtonVisibility { get; set; }

        /// <summary>
        /// Gets or sets whether the Yes/No buttons should be visibility.
        /// </summary>
        public Visibility YesNoButtonVisibility { get; set; }

        /// <summary>
        /// Gets or sets whether the Retry button should be visibility.
        /// </summary>
        public Visibility RetryButtonVisibility { get; set; }

        /// <summary>
        /// Gets or sets whether the Abort/Ignore buttons should be visibility.
        /// </summary>
        public Visibility AbortIgnoreButtonVisibility { get; set; }

        /// <summary>
        /// Gets or sets whether the Cancel button should be visibility.
        /// </summary>
        public Visibility CancelButtonVisibility { get; set; }

        #region DependencyProperties

        // CommandProperties
        public static readonly DependencyProperty OKCommandProperty = DependencyProperty.Register("OKCommand", typeof(ICommand), typeof(ModalInputViewModel));
        /// <summary>
        /// Backing properties for the seven button commands; their wrappers below go through the
        /// base class's GetValueThreadSafe and SetValueThreadSafe.
        /// </summary>
        public static readonly DependencyProperty YesCommandProperty = DependencyProperty.Register("YesCommand", typeof(ICommand), typeof(ModalInputViewModel));
        public static readonly DependencyProperty NoCommandProperty = DependencyProperty.Register("NoCommand", typeof(ICommand), typeof(ModalInputViewModel));
        public static readonly DependencyProperty RetryCommandProperty = DependencyProperty.Register("RetryCommand", typeof(ICommand), typeof(ModalInputViewModel));
        public static readonly DependencyProperty AbortCommandProperty = DependencyProperty.Register("AbortCommand", typeof(ICommand), typeof(ModalInputViewModel));
        public static readonly DependencyProperty IgnoreCommandProperty = DependencyProperty.Register("IgnoreCommand", typeof(ICommand), typeof(ModalInputViewModel));
        public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register("CancelCommand", typeof(ICommand), typeof(ModalInputViewModel));
        #endregion

        #endregion

        #region Constructors

        public ModalInputViewModel()
            : base()
        { }

        /// <summary>
        /// UIHint is masked to its low four bits before buttons are chosen, so higher hint bits
        /// never change the layout.
        /// </summary>
        public ModalInputViewModel(ErrorEventArgs e)
            : this()
        {
            this.Message = e.ErrorMessage;

            this.InitializeButtonCommands();
            // Throws ArgumentOutOfRangeException unless the masked hint is 1 to 5, the same range
            // IsRequired accepts.
            this.InitializeButtonVisibility(e.UIHint & 0x0000000F);
        }

        #endregion Constructors

        #region Destructor

        ~ModalInputViewModel()
        {
            this.CancelWaiting();
        }
        #endregion Destructor

        #region Private Members

        private void InitializeButtonCommands()
        {
            // Each button only stores its Result; a later press overwrites an earlier one, and
            // GetResult returns whichever it reads first.
            this.OKCommand = new RelayCommand(() => { this.SetResult(Result.Ok); });
            this.YesCommand = new RelayCommand(() => { this.SetResult(Result.Yes); });
            this.NoCommand = new RelayCommand(() => { this.SetResult(Result.No); });
            this.RetryCommand = new RelayCommand(() => { this.SetResult(Result.Retry); });
            this.AbortCommand = new RelayCommand(() => { this.SetResult(Result.Abort); });
            this.IgnoreCommand = new RelayCommand(() => { this.SetResult(Result.Ignore); });
            this.CancelCommand = new RelayCommand(() => { this.SetResult(Result.Cancel); });
        }

        /// <summary>
        /// Hides all five groups first, so each case only turns on the groups it needs.
        /// </summary>
        private void InitializeButtonVisibility(int buttonHint)
        {
            this.OkButtonVisibility = Visibility.Hidden;
            this.YesNoButtonVisibility = Visibility.Hidden;
            this.RetryButtonVisibility = Visibility.Hidden;
            this.AbortIgnoreButtonVisibility = Visibility.Hidden;
            this.CancelButtonVisibility = Visibility.Hidden;

            switch (buttonHint)
            {
                case 0x00000001: // MB_OK
                    this.OkButtonVisibility = Visibility.Visible;
                    this.CancelButtonVisibility = Visibility.Visible;
                    break;
                // Hint 2 shows Retry plus the Abort/Ignore pair and is one of the two hints for
                // which IsRetryAllowed is true.
                case 0x00000002: // MB_ABORTRETRYIGNORE
                    this.RetryButtonVisibility = Visibility.Visible;
                    this.AbortIgnoreButtonVisibility = Visibility.Visible;
                    break;
                case 0x00000003: // MB_YESNOCANCEL
                    this.YesNoButtonVisibility = Visibility.Visible;
                    this.CancelButtonVisibility = Visibility.Visible;
                    break;
                case 0x00000004: // MB_YESNO
                    this.YesNoButtonVisibility = Visibility.Visible;
                    break;
                case 0x00000005: // MB_RETRYCANCEL
                    this.RetryButtonVisibility = Visibility.Visible;
                    this.CancelButtonVisibility = Visibility.Visible;
                    break;
                // Hint 0 and hints 6 to 15 land here; IsRequired returns false for exactly these,
                // so checking it first avoids the exception.
                default:
                    throw new System.ArgumentOutOfRangeException("buttonHint");
            }
        }

        public static bool IsRequired(ErrorEventArgs e)
        {
            int buttonHint = e.UIHint & 0x0000000F;
            // Example: UIHint 0x23 masks to 3, inside 1 to 5, so a dialog with Yes, No and Cancel
            // is required.
            return (0 < buttonHint && buttonHint < 6);
        }

        public static bool IsRetryAllowed(ErrorEventArgs e)
        {
            int buttonHint = e.UIHint & 0x0000000F;
            // Only hints 2 and 5 show Retry; UIHint 0x15 masks to 5, so this returns true.
            return (buttonHint == 0x00000002 || buttonHint == 0x00000005); // MB_ABORTRETRYIGNORE || MB_RETRYCANCEL
        }

        #endregion Private Members

        #region Internal Members

        /// <summary>
        /// Milliseconds GetResult sleeps between checks, so a press is seen up to about 100 ms
        /// later.
        /// </summary>
        private const int PollingInterval = 100;
        /// <summary>
        /// Volatile because a command writes it while another, blocked thread reads it in
        /// GetResult; None means no button yet.
        /// </summary>
        private volatile Result ReturnResult = Result.None;
        /// <summary>
        /// Set only by CancelWaiting and never reset, so after it every GetResult call returns at
        /// once.
        /// </summary>
        private volatile bool CancelWait = false;

        private void SetResult(Result result)
        {
            this.ReturnResult = result;
        }

        /// <summary>
        /// Thread.Sleep does not process window messages, so the button commands must run on a
        /// different thread for this loop to end. Once a result is stored, repeated calls return it
        /// without waiting.
        /// </summary>
        public Result GetResult()
        {
            while (!this.CancelWait && this.ReturnResult == Result.None)
            {
                System.Threading.Thread.Sleep(PollingInterval);
            }

            // Result.None here means the wait was cancelled before any button was pressed.
            return this.ReturnResult;
        }

        internal void CancelWaiting()
        {
            this.CancelWait = true;
        }

        #endregion

        #region General Properties

        public ICommand OKCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ModalInputViewModel.OKCommandProperty); }
            set { this.SetValueThreadSafe(ModalInputViewModel.OKCommandProperty, value); }
        }
        public ICommand YesCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ModalInputViewModel.YesCommandProperty); }
            set { this.SetValueThreadSafe(ModalInputViewModel.YesCommandProperty, value); }
        }
        public ICommand NoCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ModalInputViewModel.NoCommandProperty); }
            set { this.SetValueThreadSafe(ModalInputViewModel.NoCommandProperty, value); }
        }
        public ICommand RetryCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ModalInputViewModel.RetryCommandProperty); }
            set { this.SetValueThreadSafe(ModalInputViewModel.RetryCommandProperty, value); }
        }
        public ICommand AbortCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ModalInputViewModel.AbortCommandProperty); }
            set { this.SetValueThreadSafe(ModalInputViewModel.AbortCommandProperty, value); }
        }
        public ICommand IgnoreCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ModalInputViewModel.IgnoreCommandProperty); }
            set { this.SetValueThreadSafe(ModalInputViewModel.IgnoreCommandProperty, value); }
        }
        public ICommand CancelCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(ModalInputViewModel.CancelCommandProperty); }
            set { this.SetValueThreadSafe(ModalInputViewModel.CancelCommandProperty, value); }
        }

        #endregion
    }
}

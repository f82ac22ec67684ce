/*
 * Base view model that exposes the bootstrapper application's command, engine and bundle to views.
 * It holds dependency properties for messages, the wizard and a customizable Next action. A change
 * to Wizard or NextAction rebuilds the Back, Next, Cancel and Close commands through
 * UpdateCommands. NextActionRequiresElevation sets ShowNextActionShield according to whether the
 * bundle is already elevated. The file also defines three ICommand classes. RelayCommand and
 * RelayCommandWithParam do nothing when the command-line action is NoInstall, while
 * NoInstallCommand runs its action in every case.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Intel.Deployment.Bootstrapper.Models;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    /// <summary>
    /// Wraps several properties of the WiX Toolset managed BA to provide easier access from Views.
    /// </summary>
    public class BaseViewModel : DependencyObjectBase
    {

        public BaseViewModel()
        {
            // Each view model has its own message list; the metadata default would be shared.
            Messages = new ObservableCollection<string>();
            // The placeholder text is set only at design time and only when no message is set yet.
            if (IsInDesignMode && string.IsNullOrEmpty(Message))
            {
                Message = "This is where the BaseViewModel.Message property value will appear.";
            }
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so it never sets the
        /// design-time placeholder. It therefore allocates its own Messages list here.
        /// </summary>
        public BaseViewModel(string message)
        {
            Messages = new ObservableCollection<string>();
            Message = message;
        }

        /// <summary>
        /// Chaining to the parameterless constructor allocates Messages before the Wizard is set.
        /// Setting the Wizard then runs its registered change handler, which builds the commands.
        /// </summary>
        public BaseViewModel(Wizard wizard)
            : this()
        {
            this.Wizard = wizard;
        }

        /// <summary>
        /// Each of these reads BA.Current on every access and caches nothing.
        /// </summary>
        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Command Command
        {
            get { return BA.Current.Command; }
        }

        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine Engine
        {
            get { return BA.Current.Engine; }
        }

        public BundleInfo Bundle
        {
            get { return BA.Current.Bundle; }
        }

        /// <summary>
        /// The wizard that controls the display of this view.
        /// </summary>
        public Wizard Wizard
        {
            get { return (Wizard)GetValueThreadSafe(WizardProperty); }
            set { SetValueThreadSafe(WizardProperty, value); }
        }
        /// <summary>
        /// The default is null, so until a wizard is assigned UpdateCommands uses its branch for no
        /// wizard.
        /// </summary>
        public static readonly DependencyProperty WizardProperty =
          DO.DependencyPropertyRegister<BaseViewModel, Wizard>("Wizard", null,
          o => o.OnWizardChanged);

        /// <summary>
        /// A simple property to hold a string message about current setup conditions.
        /// </summary>
        public string Message
        {
            get { return (string) GetValueThreadSafe(MessageProperty); }
            set { SetValueThreadSafe(MessageProperty, value); }
        }
        public static readonly DependencyProperty MessageProperty =
          DO.DependencyPropertyRegister<BaseViewModel, string>("Message", string.Empty,
            o => o.OnMessageChanged);

        /// <summary>
        /// A simple property to hold a string message about current setup conditions.
        /// </summary>
        public ObservableCollection<string> Messages
        {
            get { return (ObservableCollection<string>) GetValueThreadSafe(MessagesProperty); }
            set { SetValueThreadSafe(MessagesProperty, value); }
        }
        /// <summary>
        /// This default collection is given once at registration and shared, so the constructors
        /// give each instance its own.
        /// </summary>
        public static readonly DependencyProperty MessagesProperty =
          DO.DependencyPropertyRegister<BaseViewModel, ObservableCollection<string>>("Messages",
                    new ObservableCollection<string>(),
                    o => o.OnMessagesChanged, o => o.OnMessagesCollectionChanged);

        public Action NextAction
        {
            get { return (Action) GetValueThreadSafe(NextActionProperty); }
            set { SetValueThreadSafe(NextActionProperty, value); }
        }
        public static readonly DependencyProperty NextActionProperty =
          DO.DependencyPropertyRegister<BaseViewModel, Action>("NextAction", null,
          o => o.OnNextActionChanged);

        public string NextActionText
        {
            get { return (string) GetValueThreadSafe(NextActionTextProperty); }
            set { SetValueThreadSafe(NextActionTextProperty, value); }
        }
        /// <summary>
        /// The default label is the same Next text that ResetCustomNextButton restores.
        /// </summary>
        public static readonly DependencyProperty NextActionTextProperty =
          DO.DependencyPropertyRegister<BaseViewModel, string>("NextActionText",
          Resource.Button_Next,
          o => o.OnNextActionTextChanged);

        public bool NextActionRequiresElevation
        {
            get { return (bool) GetValueThreadSafe(NextActionRequiresElevationProperty); }
            set { SetValueThreadSafe(NextActionRequiresElevationProperty, value); }
        }
        public static readonly DependencyProperty NextActionRequiresElevationProperty =
          DO.DependencyPropertyRegister<BaseViewModel, bool>("NextActionRequiresElevation", false,
          o => o.OnNextActionRequiresElevationChanged);

        public bool ShowNextActionShield
        {
            get { return (bool) GetValueThreadSafe(ShowNextActionShieldProperty); }
            set { SetValueThreadSafe(ShowNextActionShieldProperty, value); }
        }
        public static readonly DependencyProperty ShowNextActionShieldProperty =
          DO.DependencyPropertyRegister<BaseViewModel, bool>("ShowNextActionShield", false,
          o => o.OnShowNextActionShieldChanged);

        /// <summary>
        /// The UAC shield from the system.
        /// </summary>
        public static BitmapSource ShieldIcon
        {
            get
            {
                // The icon is loaded on first read and kept in a static field shared by all view
                // models. If loading fails, the error is logged and null is returned, and the
                // field stays null so that the next read tries again.
                if (_ShieldIcon == null)
                {
                    try
                    {
                        _ShieldIcon = System.Drawing.StockIcon.Shield;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex);
                        _ShieldIcon = null;
                    }
                }
                return _ShieldIcon;
            }
        }

        private static BitmapSource _ShieldIcon;

        protected virtual void OnMessageChanged(string message)
        {
        }

        protected virtual void OnMessagesChanged(ObservableCollection<string> messages)
        {
        }

        protected virtual void OnMessagesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// A new wizard means the navigation commands must point at its methods, so they are
        /// rebuilt.
        /// </summary>
        protected virtual void OnWizardChanged(Wizard wizard)
        {
            UpdateCommands();
        }

        /// <summary>
        /// The Next command wraps NextAction, so it has to be rebuilt whenever NextAction is
        /// replaced.
        /// </summary>
        protected virtual void OnNextActionChanged(Action action)
        {
            UpdateCommands();
        }

        protected virtual void OnNextActionTextChanged(string nextActionText)
        {
        }
        
        /// <summary>
        /// The shield is shown only when elevation is required and the bundle is not elevated yet.
        /// For example, if elevation is required and the process is already elevated, the shield is
        /// hidden.
        /// </summary>
        protected virtual void OnNextActionRequiresElevationChanged(bool nextActionRequiresElevation)
        {
            if (nextActionRequiresElevation)
            {
                ShowNextActionShield = !Bundle.IsElevated;
            }
            else
            {
                ShowNextActionShield = false;
            }
        }

        protected virtual void OnShowNextActionShieldChanged(bool showNextActionShield)
        {
        }

        
        /// <summary>
        /// These four command properties are registered without change callbacks and default to
        /// null. UpdateCommands is what assigns them.
        /// </summary>
        public static readonly DependencyProperty BackCommandProperty = DependencyProperty.Register("BackCommand", typeof(ICommand), typeof(BaseViewModel), new PropertyMetadata(null));
        public ICommand BackCommand
        {
            get { return (ICommand) GetValueThreadSafe(BackCommandProperty); }
            set { SetValueThreadSafe(BackCommandProperty, value); }
        }

        public static readonly DependencyProperty NextCommandProperty = DependencyProperty.Register("NextCommand", typeof(ICommand), typeof(BaseViewModel), new PropertyMetadata(null));
        public ICommand NextCommand
        {
            get { return (ICommand) GetValueThreadSafe(NextCommandProperty); }
            set { SetValueThreadSafe(NextCommandProperty, value); }
        }

        public static readonly DependencyProperty CancelSetupCommandProperty = DependencyProperty.Register("CancelSetupCommand", typeof(ICommand), typeof(BaseViewModel), new PropertyMetadata(null));
        public ICommand CancelSetupCommand
        {
            get { return (ICommand) GetValueThreadSafe(CancelSetupCommandProperty); }
            set { SetValueThreadSafe(CancelSetupCommandProperty, value); }
        }

        public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(BaseViewModel), new PropertyMetadata(null));
        public ICommand CloseCommand
        {
            get { return (ICommand) GetValueThreadSafe(CloseCommandProperty); }
            set { SetValueThreadSafe(CloseCommandProperty, value); }
        }

        protected virtual void UpdateCommands()
        {
            if (Wizard is object)
            {
                BackCommand = new RelayCommand(Wizard.PreviousView);
                CancelSetupCommand = new RelayCommand(Wizard.TryCancel);
                CloseCommand = new RelayCommand(Wizard.Close);

                // With a custom action, Next first moves the wizard to its next view and then runs
                // the action, in that order.
                if (NextAction is null)
                    NextCommand = new RelayCommand(Wizard.NextView);
                else
                    NextCommand = new RelayCommand(() =>
                    {
                        Wizard.NextView();
                        NextAction();
                    });
            }
            else
            {
                // Without a wizard, Back and Cancel are cleared, but CloseCommand keeps whatever
                // value it had before.
                BackCommand = null;
                CancelSetupCommand = null;

                // Without a wizard, Next runs only the custom action, or is null when there is
                // none.
                if (NextAction is null)
                    NextCommand = null;
                else
                    NextCommand = new RelayCommand(NextAction);
            }
        }

        /// <summary>
        /// Clearing NextAction rebuilds the Next command through its change handler. Clearing the
        /// elevation flag hides the shield.
        /// </summary>
        public virtual void ResetCustomNextButton()
        {
            NextAction = null;
            NextActionRequiresElevation = false;
            NextActionText = Resource.Button_Next;
        }
    }

    /// <summary>
    /// The command is always enabled, and it runs its action even in NoInstall mode, unlike
    /// RelayCommand.
    /// </summary>
    public class NoInstallCommand : ICommand
    {
     
        public NoInstallCommand(Action execute)
        {
            this.execute = execute;
        }
     
        public event EventHandler CanExecuteChanged
        {
            // Subscribers are forwarded to CommandManager.RequerySuggested, so WPF re-checks
            // CanExecute when it suggests a requery and not on demand.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
          
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }

        readonly Action execute;
    }

    /// <summary>
    /// Wraps an action with an optional predicate. A null predicate means the command is always
    /// enabled.
    /// </summary>
    public class RelayCommand : ICommand
    {

        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Predicate<Object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // An exception thrown by the predicate is treated as "cannot execute" instead of
            // reaching the binding.
            try
            {
                return canExecute == null ? true : canExecute(parameter);
            }
            catch
            {
                return false;
            }
        }

        public void Execute(object parameter)
        {
            // In NoInstall mode the call is ignored without notice, even though CanExecute may
            // still have returned true.
            if (CommandSettings.Current.Action != SDPAction.NoInstall)
            {
                execute();
            }
        }

        readonly Action execute;
        readonly Predicate<Object> canExecute;
    }
    /// <summary>
    /// Same as RelayCommand, except that the command parameter is passed on to the action.
    /// </summary>
    public class RelayCommandWithParam : ICommand
    {

        public RelayCommandWithParam(Action<Object> execute)
            : this(execute, null)
        {
        }

        public RelayCommandWithParam(Action<Object> execute, Predicate<Object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            try
            {
                return canExecute == null ? true : canExecute(parameter);
            }
            catch
            {
                return false;
            }
        }

        public void Execute(object parameter)
        {
            // As in RelayCommand, the NoInstall action turns execution into a no-op.
            if (CommandSettings.Current.Action != SDPAction.NoInstall)
            {
                execute(parameter);
            }
        }

        readonly Action<Object> execute;
        readonly Predicate<Object> canExecute;
    }

}

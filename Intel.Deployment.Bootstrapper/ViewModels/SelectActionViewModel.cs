/*
 * Backs a page for choosing modify, repair or uninstall. Three enabled flags come from the
 * bundle's supported actions. Three commands, built only when a callback is given, pass the chosen
 * SDPAction to that callback. Modify, Repair and Uninstall are exactly the SDPAction values whose
 * behavior includes SidegradeAction. The flags' change hooks are virtual no-ops, and
 * UpdateCommands makes the cancel command close the wizard.
 */
using System;

using Intel.Deployment.Bootstrapper.Models;
using System.Windows.Input;
using System.Windows;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class SelectActionViewModel : BaseViewModel
    {
        /// <summary>
        /// Each flag defaults to true and routes changes to its virtual hook. WPF invokes the
        /// callback only when the value actually changes, so assigning true at construction calls
        /// no hook, while assigning false does.
        /// </summary>
        public static readonly DependencyProperty IsModifyEnabledProperty = DependencyProperty.Register("IsModifyEnabled", typeof(bool), typeof(SelectActionViewModel), new PropertyMetadata(true, (d, e) => (d as SelectActionViewModel).OnIsModifyEnabledChanged()));
        public static readonly DependencyProperty IsRepairEnabledProperty = DependencyProperty.Register("IsRepairEnabled", typeof(bool), typeof(SelectActionViewModel), new PropertyMetadata(true, (d, e) => (d as SelectActionViewModel).OnIsRepairEnabledChanged()));
        public static readonly DependencyProperty IsUninstallEnabledProperty = DependencyProperty.Register("IsUninstallEnabled", typeof(bool), typeof(SelectActionViewModel), new PropertyMetadata(true, (d, e) => (d as SelectActionViewModel).OnIsUninstallEnabledChanged()));

        public static readonly DependencyProperty ModifyCommandProperty = DO.DependencyPropertyRegister<SelectActionViewModel, ICommand>("ModifyCommand");
        public static readonly DependencyProperty RepairCommandProperty = DO.DependencyPropertyRegister<SelectActionViewModel, ICommand>("RepairCommand");
        public static readonly DependencyProperty UninstallCommandProperty = DO.DependencyPropertyRegister<SelectActionViewModel, ICommand>("UninstallCommand");
        
        public bool IsModifyEnabled
        {
            get { return (bool)this.GetValueThreadSafe(IsModifyEnabledProperty); }
            set { this.SetValueThreadSafe(IsModifyEnabledProperty, value); }
        }

        public bool IsRepairEnabled
        {
            get { return (bool)this.GetValueThreadSafe(IsRepairEnabledProperty); }
            set { this.SetValueThreadSafe(IsRepairEnabledProperty, value); }
        }

        public bool IsUninstallEnabled
        {
            get { return (bool)this.GetValueThreadSafe(IsUninstallEnabledProperty); }
            set { this.SetValueThreadSafe(IsUninstallEnabledProperty, value); }
        }

        /// <summary>
        /// Reached from the constructor when a flag turns false, so an override runs before the
        /// derived class's constructor body has executed.
        /// </summary>
        protected virtual void OnIsModifyEnabledChanged()
        {
            // Nothing
        }

        protected virtual void OnIsRepairEnabledChanged()
        {
            // Nothing
        }

        protected virtual void OnIsUninstallEnabledChanged()
        {
            // Nothing
        }

        #region Constructors

        /// <summary>
        /// Constructors without a callback leave the three action commands unset; those taking a
        /// Wizard hand it to the base constructor.
        /// </summary>
        public SelectActionViewModel()
        {
            this.InitializeButtonVisibility();
        }

        public SelectActionViewModel(Wizard wizard)
            : base(wizard)
        {
            this.InitializeButtonVisibility();
        }

        public SelectActionViewModel(Action<SDPAction> actionSelected)
        {
            this.InitializeButtonVisibility();
            // actionSelected is captured, not called here, so a null callback only fails, with a
            // NullReferenceException, when a button is pressed.
            this.InitializeCommands(actionSelected);
        }

        public SelectActionViewModel(Wizard wizard, Action<SDPAction> actionSelected)
            : base(wizard)
        {
            this.InitializeButtonVisibility();
            this.InitializeCommands(actionSelected);
        }

        #endregion Constructors

        #region Private Members

        private void InitializeButtonVisibility()
        {
            // Design mode skips Bundle and enables all three actions.
            if (IsInDesignMode)
            {
                this.IsModifyEnabled = true;
                this.IsRepairEnabled = true;
                this.IsUninstallEnabled = true;
            }
            else
            {
                this.IsModifyEnabled = this.Bundle.SupportedAction_Modify;
                this.IsRepairEnabled = this.Bundle.SupportedAction_Repair;
                this.IsUninstallEnabled = this.Bundle.SupportedAction_Uninstall;
            }
        }

        private void InitializeCommands(Action<SDPAction> actionSelected)
        {
            // Example: pressing Repair calls actionSelected(SDPAction.Repair), whose behavior is
            // SystemChanges | ConfirmCompletion | SidegradeAction, so IsApplyPhaseRequired is true
            // for it.
            this.ModifyCommand = new RelayCommand(() => { actionSelected(SDPAction.Modify); });
            this.RepairCommand = new RelayCommand(() => { actionSelected(SDPAction.Repair); });
            this.UninstallCommand = new RelayCommand(() => { actionSelected(SDPAction.Uninstall); });
        }

        #endregion Private Members

        protected override void UpdateCommands()
        {
            // base.UpdateCommands runs first, so the CancelSetupCommand assigned next replaces any
            // the base set.
            base.UpdateCommands();

            this.CancelSetupCommand = new RelayCommand(() => {
                // Cancel closes the wizard directly, without passing any action to the callback.
                this.Wizard.Close();
            });
        }

        #region Properties

        public ICommand ModifyCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(SelectActionViewModel.ModifyCommandProperty); }
            set { this.SetValueThreadSafe(SelectActionViewModel.ModifyCommandProperty, value); }
        }

        public ICommand RepairCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(SelectActionViewModel.RepairCommandProperty); }
            set { this.SetValueThreadSafe(SelectActionViewModel.RepairCommandProperty, value); }
        }

        public ICommand UninstallCommand
        {
            get { return (ICommand)this.GetValueThreadSafe(SelectActionViewModel.UninstallCommandProperty); }
            set { this.SetValueThreadSafe(SelectActionViewModel.UninstallCommandProperty, value); }
        }

        #endregion
    }
}

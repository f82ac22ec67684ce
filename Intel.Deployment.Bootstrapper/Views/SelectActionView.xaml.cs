/*
 * View for choosing a setup action. Its four constructors build a SelectActionViewModel from an
 * optional wizard and an optional callback that receives the chosen SDPAction. The view model is
 * passed to the InterruptingView base before the XAML is loaded, so the markup has its view model
 * available during loading.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// Interaction logic for SelectActionView.xaml
    /// </summary>
    [NoInstallViewName("Select Action")]
    public partial class SelectActionView : InterruptingView
    {
        public SelectActionView() :
            base(new SelectActionViewModel())
        {
            InitializeComponent();
        }

        public SelectActionView(Wizard wizard) :
            base(new SelectActionViewModel(wizard))
        {
            InitializeComponent();
        }

        public SelectActionView(Action<SDPAction> actionSelected) :
            base(new SelectActionViewModel(actionSelected))
        {
            InitializeComponent();
        }

        public SelectActionView(Wizard wizard, Action<SDPAction> actionSelected) :
            base(new SelectActionViewModel(wizard, actionSelected))
        {
            InitializeComponent();
        }
    }
}

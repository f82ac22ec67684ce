/*
 * Main window that hosts the wizard. The constructor that takes a wizard makes the wizard its
 * DataContext and sets the reading direction from the configured culture before
 * InitializeComponent. The Loaded, Closing and Closed handlers close the engine's splash screen,
 * block closing, and shut down the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Intel.Deployment.Bootstrapper.Models;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : DraggableWindow
    {

        public MainView()
        {
            InitializeComponent();
        }

        public MainView(Wizard wizard)
        {
            DataContext = Wizard = wizard;
            FlowDirection = CommandSettings.Current.Culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            InitializeComponent();
        }

        public Wizard Wizard { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BA.Current.Engine.CloseSplashScreen();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Dispatcher.InvokeShutdown();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled unless the wizard is itself closing or the bundle has
            // NDAFeatureSet. For example, clicking the window's close button mid-wizard is
            // ignored.
            e.Cancel = !Wizard.Closing && !BA.Current.Bundle.NDAFeatureSet;
        }
    }
}

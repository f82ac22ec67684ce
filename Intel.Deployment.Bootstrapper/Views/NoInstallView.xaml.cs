/*
 * Draggable window that sets a NoInstallViewModel as its DataContext, with the wizard when one is
 * given, before calling InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using WPF = System.Windows;
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    public partial class NoInstallView : DraggableWindow
    {
        public NoInstallView()
        {
            DataContext = new NoInstallViewModel();
            InitializeComponent();
        }

        public NoInstallView(Wizard wizard)
        {
            DataContext = new NoInstallViewModel() { Wizard = wizard };
            InitializeComponent();
        }
    }
}

/*
 * View backed by a plain BaseViewModel. The constructor that takes a wizard gets wizard-driven
 * navigation commands, while the parameterless one leaves them unset.
 */
using System.Windows;
using System.Windows.Controls;
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// Interaction logic for TestView.xaml
    /// </summary>
    [NoInstallViewName("Testing...")]
    public partial class TestView : View
    {

        public TestView() :
            base(new BaseViewModel())
        {
            InitializeComponent();
        }

        public TestView(Wizard wizard) :
            base(new BaseViewModel(wizard))
        {
            InitializeComponent();
        }
    }
}

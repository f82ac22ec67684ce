/*
 * Code-behind for a feature-tree wizard page: each constructor builds a FeatureTreeViewModel,
 * optionally from a package dictionary and a wizard, passes it to the InteractiveView base
 * constructor, and then loads the XAML.
 */
using System.Collections.ObjectModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;

namespace Intel.Deployment.Bootstrapper.Views
{
    [NoInstallViewName("Feature Tree")]
    public partial class FeatureTreeView : InteractiveView
    {
        public FeatureTreeView()
            : base(new FeatureTreeViewModel())
        {
            InitializeComponent();
        }

        public FeatureTreeView(ObservableDictionary<string, Package> packages)
            : base(new FeatureTreeViewModel(packages))
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes both the wizard and the packages to the view model. The other overloads pass only
        /// the packages or nothing at all.
        /// </summary>
        public FeatureTreeView(Wizard wizard, ObservableDictionary<string, Package> packages)
            : base(new FeatureTreeViewModel(wizard, packages))
        {
            InitializeComponent();
        }
    }
}

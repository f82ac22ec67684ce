/*
 * Code-behind for the readme page: each constructor wraps a resource id in a
 * ResourceStringViewModel for the View base. It uses the bundle's readme resource id unless a
 * resourceId is passed in.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper.Views
{
    [NoInstallViewName("Readme")]
    public partial class ReadmeView : View
    {
        public ReadmeView()
            : base(new ResourceStringViewModel(BA.Current.Bundle.ResourceId_Readme))
        {
            InitializeComponent();
        }

        public ReadmeView(Wizard wizard)
            : base(new ResourceStringViewModel(BA.Current.Bundle.ResourceId_Readme) { Wizard = wizard })
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets a caller show a different resource on this same page.
        /// </summary>
        public ReadmeView(Wizard wizard, string resourceId)
            : base(new ResourceStringViewModel(resourceId) { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

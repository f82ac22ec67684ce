/*
 * Code-behind for the license page: each constructor wraps a resource id in a
 * ResourceStringViewModel for the View base. It defaults to the bundle's license resource id
 * unless the three-argument overload supplies one.
 */
using Intel.Deployment.Bootstrapper.Models;
using Intel.Deployment.Bootstrapper.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper.Views
{
    [NoInstallViewName("License")]
    public partial class LicenseView : View
    {
        /// <summary>
        /// Reads BA.Current.Bundle during construction, so BA.Current must already be set.
        /// </summary>
        public LicenseView()
            : base(new ResourceStringViewModel(BA.Current.Bundle.ResourceId_License))
        {
            InitializeComponent();
        }

        public LicenseView(Wizard wizard)
            : base(new ResourceStringViewModel(BA.Current.Bundle.ResourceId_License) { Wizard = wizard })
        {
            InitializeComponent();
        }

        public LicenseView(Wizard wizard, string resourceId)
            : base(new ResourceStringViewModel(resourceId) { Wizard = wizard })
        {
            InitializeComponent();
        }
    }
}

/*
 * Shows the same filtered and sorted package list as FeatureTreeViewModel and adds no behaviour of
 * its own.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ConfirmationViewModel : FeatureTreeViewModel
    {
        public ConfirmationViewModel()
        {
        }
    }
}

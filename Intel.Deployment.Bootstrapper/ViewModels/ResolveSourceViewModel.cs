/*
 * Answers a request to locate a missing package or payload source. In full display it asks the
 * user for a file, starting in the folder of the expected path. It returns Retry with the new
 * source set, or Abort if the dialog is cancelled; any other display mode returns None.
 */
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ResolveSourceViewModel : BaseViewModel
    {
        private void ResolveSource(ResolveSourceEventArgs args)
        {
            if (BA.Current.CommandSettings.Display == Display.Full)
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.DefaultExt = ".exe";
                dialog.Filter = "Executable Files (*.exe)|*.exe|All Files (*)|*";

                DirectoryInfo inputDirectory = Directory.GetParent(args.LocalSource);

                if (inputDirectory != null && inputDirectory.Exists)
                {
                    dialog.InitialDirectory = inputDirectory.FullName;
                    dialog.FileName = args.LocalSource;
                }

                // ShowDialog returns a nullable bool, and GetValueOrDefault treats null the same
                // as cancel.
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    this.Engine.SetLocalSource(args.PackageOrContainerId, args.PayloadId, dialog.FileName);
                    args.Result = Result.Retry;
                }
                else
                {
                    args.Result = Result.Abort;
                }
            }
            else
            {
                args.Result = Result.None;
            }
        }
    }
}

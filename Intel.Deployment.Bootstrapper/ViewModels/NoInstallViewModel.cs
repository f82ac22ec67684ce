/*
 * Gives the no-install view its Back, Next and Close behavior. UpdateCommands wraps three virtual
 * handlers, each doing nothing when Wizard is null, so a subclass can override one step without
 * rewiring the commands.
 */
using System.Windows;
namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class NoInstallViewModel : BaseViewModel
    {
        protected override void UpdateCommands()
        {
            this.BackCommand = new NoInstallCommand(DoNoInstallBackCommand);
            this.NextCommand = new NoInstallCommand(DoNoInstallNextCommand);
            this.CloseCommand = new NoInstallCommand(DoNoInstallCloseCommand);
        }

        protected virtual void DoNoInstallBackCommand()
        {
            if (this.Wizard != null)
            {
                this.Wizard.PreviousView();
            }
        }

        /// <summary>
        /// Next moves forward while the wizard has another view and otherwise acts as Close, so
        /// Next on the last view ends the wizard.
        /// </summary>
        protected virtual void DoNoInstallNextCommand()
        {
            if (this.Wizard != null)
            {
                if (this.Wizard.HasNextView)
                {
                    this.Wizard.NextView();
                }
                else
                {
                    this.DoNoInstallCloseCommand();
                }
            }
        }

        /// <summary>
        /// The no-install window is closed before the wizard itself.
        /// </summary>
        protected virtual void DoNoInstallCloseCommand()
        {
            if (this.Wizard != null)
            {
                this.Wizard.NoInstallView.Close();
                this.Wizard.Close();
            }
        }
    }
}

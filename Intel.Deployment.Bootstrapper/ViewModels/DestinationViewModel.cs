/*
 * Lets the user choose the install folder. Path is seeded from the bundle's InstallFolder, and
 * every change is validated into IsPathValid and its mirror IsPathInvalid; a valid path also
 * refreshes the nearest existing ancestor folder, which becomes the folder browser's starting
 * point. The Change command opens a folder browser, Reset restores the first folder recorded by
 * any instance, and NextAction writes Path back to the bundle. Validation only requires a rooted
 * path that GetFullPath accepts, so the folder does not need to exist.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Windows;
using System.Windows.Input;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class DestinationViewModel : BaseViewModel
    {
        public static readonly DependencyProperty PathProperty = DO.DependencyPropertyRegister<DestinationViewModel, string>("Path", null,
            o => o.OnPathChanged);
        public static readonly DependencyProperty IsPathValidProperty = DO.DependencyPropertyRegister<DestinationViewModel, bool>("IsPathValid", false,
            o => o.OnIsPathValidChanged);
        public static readonly DependencyProperty IsPathInvalidProperty = DO.DependencyPropertyRegister<DestinationViewModel, bool>("IsPathInvalid", true,
            o=> o.OnIsPathInvalidChanged);
        public static readonly DependencyProperty ChangeCommandProperty = DO.DependencyPropertyRegister<DestinationViewModel, ICommand>("ChangeCommand");
        public static readonly DependencyProperty ResetCommandProperty = DO.DependencyPropertyRegister<DestinationViewModel, ICommand>("ResetCommand");

        /// <summary>
        /// Nearest existing directory at or above the last valid Path, or null. It is refreshed
        /// only when a path validates, so an invalid entry keeps the previous starting folder.
        /// </summary>
        private string ExistingParent;

        public DestinationViewModel()
        {
            if (!IsInDesignMode)
            {
                InitializePath();
                InitializeCommands();
            }
        }

        public DestinationViewModel(Models.Wizard wizard)
            : base(wizard)
        {
            InitializePath();
            InitializeCommands();
        }

        public string Path
        {
            get { return this.GetValueThreadSafe(PathProperty); }
            set { this.SetValueThreadSafe(PathProperty, value); }
        }

        public bool IsPathValid
        {
            get { return this.GetValueThreadSafe(IsPathValidProperty); }
            set { this.SetValueThreadSafe(IsPathValidProperty, value); }
        }

        public bool IsPathInvalid
        {
            get { return this.GetValueThreadSafe(IsPathInvalidProperty); }
            set { this.SetValueThreadSafe(IsPathInvalidProperty, value); }
        }

        protected virtual void OnPathChanged(string oldValue, string newValue)
        {
            // Validates the property's current value; the newValue argument is not used.
            bool validatedPath = ValidatePath(Path);
            if (validatedPath)
            {
                ExistingParent = GetExistingParent();
            }

            // Assigning this also updates IsPathInvalid through OnIsPathValidChanged.
            IsPathValid = validatedPath;
        }

        protected virtual void OnIsPathValidChanged(bool newValue)
        {
            // Keeps the two flags opposite. Their defaults, false and true, already agree before
            // any path is set.
            IsPathInvalid = !newValue;
        }

        protected virtual void OnIsPathInvalidChanged()
        {
        }

        /// <summary>
        /// Static, so it is shared by all instances: the first instance that finds a value fixes
        /// it, and later instances never overwrite it.
        /// </summary>
        private static string InitialInstallFolder = null;

        private void InitializePath()
        {
            string path = Bundle.InstallFolder;
            // An invalid stored folder leaves Path unset, so IsPathValid stays false.
            if (ValidatePath(path))
            {
                Path = path;
            }

            if (InitialInstallFolder == null)
            {
                // Prefers the bundle's default folder and falls back to Path. Path may still be
                // null here, which leaves the field null for the next instance to fill.
                InitialInstallFolder = Bundle.DefaultInstallFolder ?? Path;
            }
        }

        private void InitializeCommands()
        {
            ChangeCommand = new RelayCommand(OnChangeButtonPressed);
            ResetCommand = new RelayCommand(OnResetButtonPressed);
            // Registered as the page's NextAction, so Path reaches the bundle through that hook
            // instead of on every edit.
            NextAction = UpdateBundleVariable;
        }

        protected virtual void UpdateBundleVariable()
        {
            Bundle.InstallFolder = Path;
        }

        protected virtual void OnChangeButtonPressed()
        {
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                // Opens at ExistingParent only if it still exists; otherwise the dialog starts at
                // the MyComputer root.
                if (System.IO.Directory.Exists(ExistingParent))
                {
                    folderBrowserDialog.SelectedPath = ExistingParent;
                }

                // A cancelled dialog, or a selection that does not exist, leaves Path unchanged.
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                    System.IO.Directory.Exists(folderBrowserDialog.SelectedPath))
                {
                    Path = folderBrowserDialog.SelectedPath;
                }
            }
        }

        protected virtual void OnResetButtonPressed()
        {
            // Null when neither a default folder nor an initial Path was available, in which case
            // Reset does nothing.
            if (InitialInstallFolder != null)
            {
                Path = InitialInstallFolder;
            }
        }

        protected virtual bool ValidatePath(string path)
        { 
            return IsPathValidAndRooted(path);
        }

        internal static bool IsPathValidAndRooted(string path)
        {
            try
            {
                // GetFullPath throws on malformed input, including null or empty strings, and the
                // catch turns that into false; its result is otherwise discarded. IsPathRooted
                // then rejects relative paths: "Apps\Tool" fails while "C:\Apps\Tool" passes.
                System.IO.Path.GetFullPath(path);
                return System.IO.Path.IsPathRooted(path);
            }
            catch
            {
                return false;
            }
        }

        protected virtual string GetExistingParent()
        {
            string path = Path;
            try
            {
                // Walks up one level at a time. Example: for "C:\A\B\C" where only C:\A exists,
                // the loop visits C:\A\B and then C:\A. At a root, GetParent gives null and the
                // blank check ends the loop.
                while (!_String.IsBlank(path) && !System.IO.Directory.Exists(path))
                {
                    path = System.IO.Directory.GetParent(path)?.FullName;
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }

            // Rechecks existence so that a blank result, or a walk stopped by an exception, yields
            // null.
            return System.IO.Directory.Exists(path) ? path : null;
        }

        #region Commands

        public ICommand ChangeCommand
        {
            get { return this.GetValueThreadSafe(ChangeCommandProperty); }
            set { this.SetValueThreadSafe(ChangeCommandProperty, value); }
        }

        public ICommand ResetCommand
        {
            get { return this.GetValueThreadSafe(ResetCommandProperty); }
            set { this.SetValueThreadSafe(ResetCommandProperty, value); }
        }
        #endregion Commands
    }
}

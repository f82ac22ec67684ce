/*
 * Builds the About screen's data from the running bundle: the package version, the setup framework
 * and custom setup versions, license and readme text, and a table of driver versions. In design
 * mode it uses fixed sample values instead. At runtime the installed version and the driver rows
 * are filled in only after the engine raises DetectComplete. The handler for that event updates
 * the installed version and starts a background thread. That thread extracts INF files into a
 * temporary folder, reads each driver's versions, and passes the rows back to the UI thread
 * through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        
        public AboutViewModel()
        {
            // The collection is created and its handler attached before the design-time data is
            // added, so those sample rows also update HasDrivers.
            DriverVersions = new ObservableCollection<string[]>();
            DriverVersions.CollectionChanged += (s, e) =>
            {
                // HasDrivers is recomputed on every add or remove, so it becomes true as soon as
                // the first driver row arrives.
                HasDrivers = DriverVersions.Count > 0;
            };

            if (IsInDesignMode)
            {
                InitializeDesignTimeData();
            }
            else
            {
                ProductName = Bundle.Name;
                ProductVersion = string.Format(Resource.GenericString_Name_Value, Resource.AboutView_PackageVersion, Bundle.Version.ToString());
                // This starts as the "not installed" text and is replaced only if detection later
                // reports an installed bundle version.
                InstalledProductVersion = string.Format(Resource.GenericString_Name_Value, Resource.AboutView_InstalledVersion, Resource.AboutView_NotInstalled);

                SetupFrameworkVersion = string.Format(Resource.GenericString_Format_Space_Separated, Resource.SetupFrameworkName, Bundle.SetupFrameworkVersion);

                HasCustomSetup = Bundle.HasCustomBA;
                CustomSetupVersion = string.Format(Resource.GenericString_Name_Value, Resource.AboutView_CustomSetupVersion, Bundle.BAVersion);

                LicenseFileContents = ResourceStrings.GetString(Bundle.ResourceId_License);
                ReadmeFileContents = ResourceStrings.GetString(Bundle.ResourceId_Readme);

                // Only a null result means the file is absent, so an empty string still counts as
                // present.
                HasLicense = this.LicenseFileContents is object;
                HasReadme = this.ReadmeFileContents is object;

                // This only subscribes to DetectComplete; the installed version and the drivers
                // appear later, when detection finishes.
                AssignInstalledVersion();
            }
        }

        public string ProductName { get; private set; }

        public string ProductVersion { get; private set; }

        public string InstalledProductVersion
        {
            get { return (string)GetValueThreadSafe(InstalledProductVersionProperty); }
            set { SetValueThreadSafe(InstalledProductVersionProperty, value); }
        }
        public static readonly DependencyProperty InstalledProductVersionProperty =
          DO.DependencyPropertyRegister<AboutViewModel, string>("InstalledProductVersion");

        public string SetupFrameworkVersion { get; private set; }

        public string CustomSetupVersion { get; private set; }

        public bool HasCustomSetup { get; private set; }

        
        public ObservableCollection<string[]> DriverVersions { get; set; }

        public bool HasDrivers
        {
            get { return (bool) GetValueThreadSafe(HasDriversProperty); }
            set { SetValueThreadSafe(HasDriversProperty, value); }
        }
        public static readonly DependencyProperty HasDriversProperty =
          DO.DependencyPropertyRegister<AboutViewModel, bool>("HasDrivers");

        public string LicenseFileContents { get; set; }

        public string ReadmeFileContents { get; set; }

        public bool HasLicense { get; set; }

        public bool HasReadme { get; set; }

        private void InitializeDesignTimeData()
        {
            ProductName = "Intel(R) Awesome Product";
            ProductVersion = string.Format(Resource.GenericString_Name_Value, Resource.AboutView_PackageVersion, "1.2.3.4567");
            InstalledProductVersion = string.Format(Resource.GenericString_Name_Value, Resource.AboutView_InstalledVersion, Resource.AboutView_NotInstalled);

            SetupFrameworkVersion = string.Format(Resource.GenericString_Format_Space_Separated, Resource.SetupFrameworkName, "4.0.1234");

            HasCustomSetup = true;
            CustomSetupVersion = string.Format(Resource.GenericString_Name_Value, Resource.AboutView_CustomSetupVersion, "1.0.0000");

           
            // Each row holds the INF name, the package driver version and the installed versions.
            // A null third cell means no installed version was found.
            DriverVersions.Add(new string[] { "Driver 1", "1.2.3.4567", "9.8.7.6543" });
            DriverVersions.Add(new string[] { "Driver 2", "1.2.3.4567", null });
            DriverVersions.Add(new string[] { "Driver 3", "0.0.1", null });

            LicenseFileContents = "These are the contents of the license file.";
            ReadmeFileContents = "These are the contents of the readme file.";
        }


        private void AssignInstalledVersion()
        {
            BA.Current.DetectComplete += (s, e) =>
            {
                Version installedVersion = Bundle.InstalledVersion;
                // A null version means detection found no installed bundle, so the "not installed"
                // text is kept.
                if (installedVersion != null)
                {
                    InstalledProductVersion = string.Format(Resource.GenericString_Name_Value, Resource.AboutView_InstalledVersion, installedVersion.ToString());
                }
                // The driver scan starts inside this handler, so it runs only after detection has
                // completed.
                BeginGetDrivers();
            };
        }

        protected void BeginGetDrivers()
        {
            // The scan runs on its own thread so that extracting and parsing INF files does not
            // block the UI. Exceptions are logged, because an unhandled exception on this thread
            // would end the process.
            new System.Threading.Thread(() =>
            {
                try { GetDrivers(); }
                catch (Exception ex) { Log.WriteException(ex); }
            }).Start();
        }

        protected void GetDrivers()
        {
            // Rows are collected in a local list off the UI thread and added to the bound
            // collection only at the end.
            var driverList = new List<string[]>();
            {
                // Extract the files
                using (var tempFolder = TempFolder.Create())
                {
                    string tempFolderPath = tempFolder.FullName;
                    ExtractableBAEngine.ExtractInf(Engine, tempFolder, false);
                    // The folder is searched recursively, so INF files in subfolders are included.
                    foreach (string infPath in System.IO.Directory.GetFiles(tempFolderPath, "*.inf", System.IO.SearchOption.AllDirectories))
                    {
                        Intel.Tools.DeviceManager.Driver driver = new Tools.DeviceManager.Driver(infPath);
                        string[] entry = new String[3];
                        // The temporary folder prefix and its separator are removed. For example,
                        // "C:\T\net\a.inf" with "C:\T" becomes "net\a.inf".
                        entry[0] = infPath.Substring(tempFolderPath.Length + 1);
                        // If the driver has no readable version, the cell stays null and the row
                        // is still added.
                        try { entry[1] = driver.Version.ToString(); } catch (NullReferenceException) { /* Do nothing */ }
                        try
                        {
                            // The versions of matching installed drivers are joined into one cell,
                            // for example "1.0, 2.0". A null Setup or a null list leaves the cell
                            // null.
                            entry[2] = String.Join(", ", driver.Setup.InstalledDrivers.Select(
                                    (Intel.Tools.DeviceManager.Driver installedDriver) =>
                                    {
                                        return installedDriver.Version.ToString();
                                    })
                                .ToArray());

                        }
                        catch (NullReferenceException) { /* Do nothing */ }
                        driverList.Add(entry);
                    }
                }
            }

            // The temporary folder has already been disposed at this point, but only strings were
            // kept. The rows are added on the UI thread because the collection is data-bound.
            Dispatcher.Invoke(() =>
            {
                DriverVersions.AddRange(driverList);
            });
        }
    }
}

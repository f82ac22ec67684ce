using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows;
using System.Xml;
using System.Xml.XPath;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// One feature of an MSI package in the bundle: its title from the bootstrapper application
    /// data file, its detected state, and the request state that the UI binds to.
    /// </summary>
    public class Feature : DependencyObjectBase
    {
        public Feature(string id, FeatureState state, Package package)
            : this(id, state, package, null)
        {
        }

        public Feature(string id, FeatureState state, Package package, BundleInfo bundle)
        {
            this.Id = id;
            this.State = state;
            this.Package = package;

            // In the designer there is no bundle data, so the id stands in as the display name.
            if (bundle == null || base.IsInDesignMode)
            {
                this.DisplayName = this.Id;
            }
            else
            {
                this.DisplayName = GetTitle(bundle);
            }
        }

        public string Id { get; set; }
        public Package Package { get; set; }
        public FeatureState State { get; set; }
        public string DisplayName { get; set; }
        public bool CompletedSuccessfully { get; set; }

        public FeatureState DefaultRequested
        {
            get { return (FeatureState)this.GetValueThreadSafe(DefaultRequestedProperty); }
            set { this.SetValueThreadSafe(DefaultRequestedProperty, value); }
        }

        public FeatureState BARequested
        {
            get { return (FeatureState)this.GetValueThreadSafe(BARequestedProperty); }
            set { this.SetValueThreadSafe(BARequestedProperty, value); }
        }

        public bool BARequestedPresent
        {
            get { return (bool)this.GetValueThreadSafe(BARequestedPresentProperty); }
            set { this.SetValueThreadSafe(BARequestedPresentProperty, value); }
        }

        public bool BARequestedIsPreplanned { get; private set; }

        public static readonly DependencyProperty DefaultRequestedProperty = DO.DependencyPropertyRegister<Feature, FeatureState>("DefaultRequested");

        public static readonly DependencyProperty BARequestedProperty = DO.DependencyPropertyRegister<Feature, FeatureState>("BARequested", o => o.OnBARequestedChanged);

        public static readonly DependencyProperty BARequestedPresentProperty = DO.DependencyPropertyRegister<Feature, bool>("BARequestedPresent", o => o.OnBARequestedPresentChanged);

        /// <summary>
        /// BARequested and BARequestedPresent keep each other in step, as a package's do.
        /// </summary>
        private void OnBARequestedChanged(FeatureState newValue)
        {
            this.BARequestedPresent = (newValue == FeatureState.Local || newValue == FeatureState.Source);
        }

        private void OnBARequestedPresentChanged(bool newValue)
        {
            if (newValue != (this.BARequested == FeatureState.Local || this.BARequested == FeatureState.Source))
            {
                this.BARequested = (newValue ? FeatureState.Local : FeatureState.Absent);
            }
        }

        /// <summary>
        /// The Title of the feature's WixPackageFeatureInfo element; a feature whose Display is 0
        /// gets none, so the feature tree hides it.
        /// </summary>
        private string GetTitle(BundleInfo bundle)
        {
            XPathNavigator nav = new XPathDocument(bundle.BADataFile).CreateNavigator();
            XmlNamespaceManager nsmanager = new XmlNamespaceManager(nav.NameTable);
            nsmanager.AddNamespace("wix", "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData");

            XPathNavigator info = nav.SelectSingleNode(string.Format("/wix:BootstrapperApplicationData/wix:WixPackageFeatureInfo[@Package='{0}' and @Feature='{1}']", this.Package?.Id, this.Id), nsmanager);
            if (info == null || info.GetAttribute("Display", string.Empty) == "0")
            {
                return null;
            }
            string title = info.GetAttribute("Title", string.Empty);
            return string.IsNullOrEmpty(title) ? this.Id : title;
        }
    }
}

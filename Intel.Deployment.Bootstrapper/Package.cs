/*
 * Models one bundle package for the installer UI. The constructor reads the package's attribute
 * properties from the bootstrapper application data XML. Outside the designer, it then picks a
 * display name from bundle variables and resource strings, and that name decides whether the
 * package shows in the UI. Features sit in an observable dictionary exposed through a filtered
 * collection view that hides features without a display name. The change callbacks of the
 * BARequested and BARequestedPresent dependency properties set each other, so a check box bound to
 * the bool and code reading the request state stay in step.
 */
using System.Collections.ObjectModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Xml;
using System.Xml.XPath;

namespace Intel.Deployment.Bootstrapper
{
    public class Package : DependencyObjectBase
    {
        public bool IsCheckBoxEnabled { get; set; } = true;
		
		private BundleInfo Bundle;

        /// <summary>
        /// Bundle must be non-null, because InitializeProperties reads Bundle.BADataFile; the field
        /// is assigned before that call for the same reason. The features view is created before
        /// any feature is added, so its filter applies to every later entry.
        /// </summary>
        public Package(string id, BundleInfo bundle)
        {
            this.Id = id;

			this.Bundle = bundle;
            this.Features = new ObservableDictionary<string, Feature>();
            this.FeaturesView = CreateCollectionView(this.Features);

            InitializeProperties();

            // The designer path skips the condition and resource lookups and uses the id as the
            // display name, so DisplayInUI is true for any non-blank id.
            if (base.IsInDesignMode)
            {
                this.DisplayName = this.Id;
                this.IsCheckBoxEnabled = true;
            }
            else
            {
                PreplanFeatureTreeViewInfo(id, bundle);
            }
        }

        /// <summary>
        /// A package with no bundle data behind it, as the designer's sample data shows one.
        /// </summary>
        public Package(string id)
        {
            // No properties are read and no display name is set here, so Properties stays empty
            // and DisplayInUI is false.
            this.Id = id;
            this.Properties = new Dictionary<string, string>();
            this.Features = new ObservableDictionary<string, Feature>();
            this.FeaturesView = CreateCollectionView(this.Features);
        }

        /// <summary>
        /// Properties is created only when still null, so entries are added to an existing
        /// dictionary rather than replacing it.
        /// </summary>
        private void InitializeProperties()
        {
            if (this.Properties == null) { this.Properties = new Dictionary<string, string>(); }

            XPathNavigator nav = new XPathDocument(this.Bundle.BADataFile).CreateNavigator();

            XmlNamespaceManager nsmanager = new XmlNamespaceManager(nav.NameTable);
            // The prefix must map to the document's namespace, or the XPath below selects nothing.
            nsmanager.AddNamespace("wix", "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData");

            // Selects every attribute of the WixPackageProperties element whose Package attribute
            // equals Id and stores it by attribute name, so the Package attribute itself also
            // lands in the dictionary. With no matching element the dictionary is left unchanged.
            XPathNodeIterator nodes = nav.Select(string.Format("/wix:BootstrapperApplicationData/wix:WixPackageProperties[@Package='{0}']/@*", this.Id), nsmanager);

            while (nodes.MoveNext())
            {
                this.Properties[nodes.Current.Name] = nodes.Current.Value ?? string.Empty;
            }
        }

        public string Id { get; set; }

        public Dictionary<string, string> Properties { get; set; }
        //Model data
        public string DisplayName { get; set; }
        /// <summary>
        /// A null, empty or whitespace display name hides the package.
        /// </summary>
        public bool DisplayInUI
        {
            get { return !String.IsNullOrWhiteSpace(this.DisplayName); }
        }
        public int UISequence { get; set; }

        public ActionState Execute { get; set; }

        public RequestState DefaultRequested
        {
            get { return (RequestState)this.GetValueThreadSafe(DefaultRequestedProperty); }
            set { this.SetValueThreadSafe(DefaultRequestedProperty, value); }
        }
        public ActionState Rollback { get; set; }

        public PackageState State { get; set; }

        //UI Model data
        public RequestState BARequested
        {
            get { return (RequestState)this.GetValueThreadSafe(BARequestedProperty); }
            set { this.SetValueThreadSafe(BARequestedProperty, value); }
        }

        public bool BARequestedPresent
        {
            get { return (bool)this.GetValueThreadSafe(BARequestedPresentProperty); }
            set { this.SetValueThreadSafe(BARequestedPresentProperty, value); }
        }

        private volatile bool _BARequestedIsPreplanned;
        public bool BARequestedIsPreplanned
        {
            get { return _BARequestedIsPreplanned; }
            private set { _BARequestedIsPreplanned = value; }
        }
        
        public ObservableDictionary<string, Feature> Features { get; set; }
        public ICollectionView FeaturesView { get; set; }
        public bool CompletedSuccessfully { get; set; }

        public static readonly DependencyProperty DefaultRequestedProperty = DO.DependencyPropertyRegister<Package, RequestState>("DefaultRequested");

        public static readonly DependencyProperty BARequestedProperty = DO.DependencyPropertyRegister<Package, RequestState>("BARequested", o => o.OnBARequestedChanged);

        public static readonly DependencyProperty BARequestedPresentProperty = DO.DependencyPropertyRegister<Package, bool>("BARequestedPresent", o => o.OnBARequestedPresentChanged);

        /// <summary>
        /// Any state other than Present, such as Absent or Cache, maps to false.
        /// </summary>
        private void OnBARequestedChanged(RequestState newValue)
        {
            this.BARequestedPresent = (newValue == RequestState.Present);
        }

        /// <summary>
        /// Unchecking requests Absent, never None.
        /// </summary>
        private void OnBARequestedPresentChanged(bool newValue)
        {
            this.BARequested = (newValue ? RequestState.Present : RequestState.Absent);
        }

        private void PreplanFeatureTreeViewInfo(string packageId, BundleInfo bundle)
        {
            // For id "Core" the variables read are PackageInfo_Core_DisplayCondition,
            // PackageInfo_Core_DisplayNameFallback and PackageInfo_Core_DisplayNameResourceId; a
            // null bundle leaves all three null.
            string packageVariablePrefix = "PackageInfo_" + packageId;
            string displayCondition = bundle?.GetStringOrNull(packageVariablePrefix + "_DisplayCondition");
            string displayNameFallback = bundle?.GetStringOrNull(packageVariablePrefix + "_DisplayNameFallback");
            string displayNameResourceId = bundle?.GetStringOrNull(packageVariablePrefix + "_DisplayNameResourceId");

            // The package gets a name, and so shows, when it has no condition, its condition
            // evaluates true, or the action is NoInstall; otherwise DisplayName stays null and
            // DisplayInUI is false.
            if (string.IsNullOrEmpty(displayCondition) || BA.Current.Engine.EvaluateCondition(displayCondition) || CommandSettings.Current.Action == SDPAction.NoInstall)
            {
                // The resource string wins, then the fallback text, then the raw resource id;
                // GetString returns null for a null id, so a package with neither variable gets a
                // null name.
                this.DisplayName = ResourceStrings.GetString(displayNameResourceId) ?? displayNameFallback ?? displayNameResourceId;
            }
        }

        private ICollectionView CreateCollectionView(ObservableDictionary<string, Feature> features)
        {
            // GetDefaultView returns the default view shared for this dictionary instance, so the
            // filter set here applies to every control bound to the same collection.
            ICollectionView view = CollectionViewSource.GetDefaultView(features);

            view.Filter = this.IsFeatureVisible;

            return view;
        }

        /// <summary>
        /// Items that are not KeyValuePair&lt;string, Feature&gt;, null features and features with
        /// a blank DisplayName are filtered out.
        /// </summary>
        private bool IsFeatureVisible(object obj)
        {
            if (obj is KeyValuePair<string, Feature>)
            {
                Feature feature = ((KeyValuePair<string, Feature>)obj).Value;
                return (feature != null && !String.IsNullOrWhiteSpace(feature.DisplayName));
            }
            return false;
        }
    }
}

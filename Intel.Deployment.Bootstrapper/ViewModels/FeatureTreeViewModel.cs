/*
 * Exposes a bundle's packages as a filtered, sorted collection view in which only packages with
 * DisplayInUI set appear, ordered by ascending UISequence. The data comes from the running bundle,
 * from a dictionary supplied by the caller, or, in design mode, from four sample packages.
 */
using System.Collections.ObjectModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class FeatureTreeViewModel : BaseViewModel
    {
        public FeatureTreeViewModel()
        {
            if (IsInDesignMode)
            {
                Packages = CreateCollectionView(CreateSampleData());
            }
            else
            {
                Packages = CreateCollectionView(BA.Current.Bundle.Packages);
            }
        }

        public FeatureTreeViewModel(System.Collections.ObjectModel.ObservableDictionary<string, Package> packages)
        {
            Packages = CreateCollectionView(packages);
        }

        public FeatureTreeViewModel(Models.Wizard wizard, System.Collections.ObjectModel.ObservableDictionary<string, Package> packages)
            : base(wizard)
        {
            Packages = CreateCollectionView(packages);
        }

        public ICollectionView Packages { get; set; }

        private ObservableDictionary<string, Package> CreateSampleData()
        {
            Package packageOne = new Package("Package 1")
            {
                DisplayName = "Display Name 1",
                UISequence = 1
            };
            // Only the first sample package has features: one local and one absent.
            packageOne.Features["Feature 1"] = new Feature("Feature 1", FeatureState.Local, packageOne);
            packageOne.Features["Feature 2"] = new Feature("Feature 2", FeatureState.Absent, packageOne);

            ObservableDictionary<string, Package> packages = new ObservableDictionary<string, Package>();
            packages.Add("Package 1", packageOne);
            packages.Add("Package 2", new Package("Package 2") { DisplayName = "Display Name 2", UISequence = 2 });
            packages.Add("Package 3", new Package("Package 3") { DisplayName = "Display Name 3", UISequence = 3 });
            packages.Add("Package 4", new Package("Package 4") { DisplayName = "Display Name 4", UISequence = 4 });
            return packages;
        }

        private ICollectionView CreateCollectionView(ObservableDictionary<string, Package> packages)
        {
            // GetDefaultView returns the same view for the same collection, so the filter and sort
            // set here apply to every binding that uses that dictionary's default view.
            ICollectionView view = CollectionViewSource.GetDefaultView(packages);
            view.Filter = IsPackageVisible;
            // The items are KeyValuePair entries, which is why the sort path starts with "Value.".
            view.SortDescriptions.Add(new SortDescription("Value.UISequence", ListSortDirection.Ascending));
            return view;
        }

        private static bool IsPackageVisible(object obj)
        {
            // Any item that is not a KeyValuePair<string, Package>, and any entry with a null
            // package, is hidden.
            if (obj is KeyValuePair<string, Package>)
            {
                Package package = ((KeyValuePair<string, Package>)obj).Value;
                return package != null && package.DisplayInUI;
            }

            return false;
        }
    }
}

/*
 * Represents one row of the installer database's Driver table and drives the install, uninstall,
 * tracking and upgrade-removal steps for one driver package. Column values and serialized members
 * are filled from the database or from custom action data. Behavior objects, the setup file, the
 * tracking registry rows and the DriverSetup instance are then computed on first read and cached
 * in private fields. GetSetup picks a setup file from the user-selected, redirected, packaged,
 * tracked or extracted locations, and builds one of three DriverSetup kinds according to the
 * single behavior column that is set. During an upgrade install, GetDriversToRemove finds drivers
 * of the products being upgraded that the new setup reports as installed, and the rollback cache
 * methods copy their folders before removal and delete the copies afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Intel.Tools.DeviceManager;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;


namespace Intel.Deployment.WindowsInstaller {
    /// <summary>
    /// MsiDatabaseColumn marks the members filled from columns of the Driver table. Members that
    /// carry only DataMember are computed or set at run time and travel with the row when it is
    /// serialized.
    /// </summary>
    [DataContract]
    [MsiDatabaseRow("Driver")]
    public class DriverRow : MsiDatabaseRow<DriverRow> {
        #region Fields
        /// <summary>
        /// Backing caches for the lazily computed properties below. Each is filled on first read
        /// and reused, so a value read from the database or registry stays fixed unless a setter or
        /// ResolveSetupFilePath replaces it.
        /// </summary>
        private DirectoryRow _DriverDirectory;
        private FileRow _SetupFile;
        private string _SetupFilePath;
        private List<FileRow> _Files;
        private Dictionary<string, string> _RelativeFilePaths;
        /// <summary>
        /// Nullable so that a computed false is cached as well; null means not yet computed.
        /// </summary>
        private bool? _IsInstallRequested;
        private bool? _IsUninstallRequested;
        private string _TrackedDriverStoreLocation;
        private string _TrackedPublishedLocation;
        private List<DriverRow> _DriversToRemove;
        private RegistryRow _TrackingKey;
        private string _RollbackCache;
        /// <summary>
        /// ResolveSetupFilePath resets this to null so that the next read of Setup rebuilds it from
        /// the newly resolved path.
        /// </summary>
        private DriverSetup _Setup;

        // Behaviors
        private CustomSetupBehavior _CustomSetupBehavior;
        private DeviceDriverSetupBehavior _DeviceDriverSetupBehavior;
        private InfSectionSetupBehavior _InfSectionSetupBehavior;
        private NetworkConfigurationSetupBehavior _NetworkConfigurationSetupBehavior;
        #endregion // Fields

        // CustomActionData needs to be serialized with public members.
        #region Serialized Properties

        [DataMember]
        [MsiDatabaseColumn]
        public string File_ { get; set; }

        /// <summary>
        /// Raw column text for each setup behavior. A non-blank value selects the driver kind (see
        /// IsDeviceDriver and its siblings), and the matching behavior property parses it lazily.
        /// </summary>
        [DataMember]
        [MsiDatabaseColumn("CustomSetupBehavior")]
        public string CustomSetupBehaviorFieldValue;

        [DataMember]
        [MsiDatabaseColumn("DeviceDriverSetupBehavior")]
        public string DeviceDriverSetupBehaviorFieldValue;

        [DataMember]
        [MsiDatabaseColumn("InfSectionSetupBehavior")]
        public string InfSectionSetupBehaviorFieldValue;

        [DataMember]
        [MsiDatabaseColumn("NetworkConfigurationSetupBehavior")]
        public string NetworkConfigurationSetupBehaviorFieldValue;

        [DataMember]
        public string SetupFilePath {
            get {
                // Falls back to the packaged file's TargetPath on first read. Once the path is set
                // or deserialized, the stored path wins, which lets GetDriversToRemove point
                // removed drivers at the rollback cache.
                return _SetupFilePath ?? (_SetupFilePath = SetupFile?.TargetPath);
            }
            set {
                _SetupFilePath = value;
            }
        }

        [DataMember]
        public bool ExistingInstallation { get; set; }

        /// <summary>
        /// Product codes whose registration the tracking methods add or remove. When the array is
        /// empty, they use the session's ProductCode or the database's instead.
        /// CreateDriverRowFromInstalledProduct fills it with the upgraded products only.
        /// </summary>
        [DataMember]
        public string[] UnregisterFromProducts { get; set; } = new string[0];

        #endregion Serialized Properties

        #region Properties
        /// <summary>
        /// Each behavior object is parsed from its column text on first read and cached, so later
        /// changes to the field value are not seen.
        /// </summary>
        public CustomSetupBehavior CustomSetupBehavior {
            get {
                return _CustomSetupBehavior ?? (_CustomSetupBehavior = new CustomSetupBehavior(CustomSetupBehaviorFieldValue));
            }
        }
        public DeviceDriverSetupBehavior DeviceDriverSetupBehavior {
            get {
                return _DeviceDriverSetupBehavior ?? (_DeviceDriverSetupBehavior = new DeviceDriverSetupBehavior(DeviceDriverSetupBehaviorFieldValue));
            }
        }
        public InfSectionSetupBehavior InfSectionSetupBehavior {
            get {
                return _InfSectionSetupBehavior ?? (_InfSectionSetupBehavior = new InfSectionSetupBehavior(InfSectionSetupBehaviorFieldValue));
            }
        }
        public NetworkConfigurationSetupBehavior NetworkConfigurationSetupBehavior {
            get {
                return _NetworkConfigurationSetupBehavior ?? (_NetworkConfigurationSetupBehavior = new NetworkConfigurationSetupBehavior(NetworkConfigurationSetupBehaviorFieldValue));
            }
        }

        public DirectoryRow DriverDirectory {
            get {
                // Resolves to the directory of the setup file's component. The result is null if
                // the setup file or its component cannot be found.
                return _DriverDirectory ?? (_DriverDirectory = SetupFile?.Component?.Directory);
            }
        }

        public FileRow SetupFile {
            get {
                // Looked up by the File_ key in the File table of this row's Context.
                return _SetupFile ?? (_SetupFile = FileTable.GetTable(Context)[File_]);
            }
        }
        public List<FileRow> Files {
            get {
                // Holds every file below the driver directory, not only the setup file.
                // DriverDirectory must resolve for this read to succeed.
                if (_Files == null)
                    _Files = DriverDirectory.DescendantFiles;
                return _Files;
            }
        }
        public Dictionary<string, string> RelativeFilePaths {
            get {
                // Maps each file Id to its path relative to DriverDirectory. ToDictionary throws
                // if two rows share an Id.
                if (_RelativeFilePaths == null)
                    _RelativeFilePaths = Files.ToDictionary(fileRow => fileRow.Id, fileRow => fileRow.GetRelativePathFrom(DriverDirectory));
                return _RelativeFilePaths;
            }
        }

        [DataMember]
        public string RedirectedSetupFilePath { get; set; }
        [DataMember]
        public string UserSelectedSetupFilePath { get; set; }
        public bool IsSourceRedirected {
            get {
                // True when either re-sourcing path is non-blank. GetSetup and the final log in
                // ResolveSetupFilePath prefer the user-selected path, then the redirected one.
                return !_String.IsBlank(RedirectedSetupFilePath) || !_String.IsBlank(UserSelectedSetupFilePath);
            }
        }
        public bool IsDeviceDriver {
            get {
                // The three Is...Driver flags only test whether the column text is non-blank.
                // EnsureNoConflictingSetupBehaviors requires exactly one of them to be true.
                return !_String.IsBlank(DeviceDriverSetupBehaviorFieldValue);
            }
        }
        public bool IsInfSectionDriver {
            get {
                return !_String.IsBlank(InfSectionSetupBehaviorFieldValue);
            }
        }
        public bool IsNetworkConfigurationDriver {
            get {
                return !_String.IsBlank(NetworkConfigurationSetupBehaviorFieldValue);
            }
        }
        public bool IsHardwareCheckRequired {
            get {
                // Only device drivers can need a hardware check. Required always does;
                // RequiredOnFirstInstall does only while IsAnotherVersionInstalled is false.
                return IsDeviceDriver && (
                    DeviceDriverSetupBehavior.HardwareMatch == Intel.Deployment.WindowsInstaller.DeviceDriverSetupBehavior.HardwareMatchBehavior.Required ||
                    (DeviceDriverSetupBehavior.HardwareMatch == Intel.Deployment.WindowsInstaller.DeviceDriverSetupBehavior.HardwareMatchBehavior.RequiredOnFirstInstall && !IsAnotherVersionInstalled)
                );
            }
        }
        public bool IsAnotherVersionInstalled {
            get {
                return false;
            }
        }
        public bool IsInstallRequested {
            get {
                // Computed once from the session's execution context and the custom behavior, then
                // cached for the lifetime of the row.
                return _IsInstallRequested ?? (_IsInstallRequested = GetIsInstallRequested()).Value;
            }
        }
        public bool IsUninstallRequested {
            get {
                return _IsUninstallRequested ?? (_IsUninstallRequested = GetIsUninstallRequested()).Value;
            }
        }

        public DriverSetup Setup {
            get {
                return _Setup ?? (_Setup = GetSetup());
            }
        }

        [DataMember]
        public string TrackedDriverStoreLocation {
            get {
                // Read from the DriverStoreLocation value of the tracking key unless already set;
                // GetLegacyIIFDrivers sets it directly. Callers pass it to File.Exists, which
                // treats null as missing.
                return _TrackedDriverStoreLocation ?? (_TrackedDriverStoreLocation = GetTrackingKeyRow(TrackedValue.DriverStoreLocation)?.GetValue() as string);
            }
            set {
                _TrackedDriverStoreLocation = value;
            }
        }

        public string TrackedPublishedLocation {
            get {
                return _TrackedPublishedLocation ?? (_TrackedPublishedLocation = GetTrackingKeyRow(TrackedValue.PublishedLocation)?.GetValue() as string);
            }
        }

        public bool RemovesPreviousDriver {
            get {
                // Only these two upgrade actions remove the older driver. The rollback-cache and
                // removal steps all return early when this is false.
                return CustomSetupBehavior.UpgradeInstallAction == UpgradeInstallActionBehavior.UninstallOldThenInstall ||
                    CustomSetupBehavior.UpgradeInstallAction == UpgradeInstallActionBehavior.InstallThenUninstallOld;
            }
        }

        [DataMember]
        public List<DriverRow> DriversToRemove {
            get {
                // Computed on first read unless supplied. Rows created for removal are given an
                // empty list, so they never search for drivers of their own.
                return _DriversToRemove ?? (_DriversToRemove = GetDriversToRemove());
            }
            set {
                _DriversToRemove = value;
            }
        }

        /// <summary>
        /// Full registry path of the tracking key. When set, it replaces the Registry table lookup
        /// in TrackingKey and GetTrackingKeyRow.
        /// </summary>
        [DataMember]
        public string TrackingKeyPath { get; set; }

        [DataMember]
        public RegistryRow TrackingKey {
            get {
                if (_TrackingKey == null) {
                    // A path set by CreateDriverRowFromInstalledProduct or carried by
                    // serialization takes precedence over the Registry table of this row's
                    // Context.
                    if (TrackingKeyPath != null)
                        _TrackingKey = RegistryRow.FromRegistryPath(TrackingKeyPath);
                    else
                        _TrackingKey = GetTrackingKeyRow();
                }

                return _TrackingKey;
            }
            set {
                _TrackingKey = value;
            }
        }

        public bool IsLegacyIIFDriver {
            get {
                // Matches the rows built by GetLegacyIIFDrivers, whose Key lies under the IIF
                // products path and whose Name is the driver's component GUID. The SDF tracking
                // methods skip such rows.
                return TrackingKey?.Key?.Contains(@"\IIF\") == true && Guid.TryParse(TrackingKey.Name ?? string.Empty, out var _);
            }
        }

        [DataMember]
        public string RollbackCache {
            get {
                if (_RollbackCache == null) {
                    // Without a session no path is computed and the property stays null; the three
                    // methods here that use it all return early in that case. Example: a setup
                    // file in C:\Pkg\Net gives C:\Pkg\Net\RollbackCache; without a setup
                    // directory, the database directory is used instead.
                    if (Context?.Session != null) {
                        _RollbackCache = Path.Combine(
                            SetupFile?.Directory?.TargetPath ?? CustomActionProperties.GetDatabaseDirectory(Context.Session),
                            "RollbackCache"
                        );
                    }
                }

                return _RollbackCache;
            }
            set {
                _RollbackCache = value;
            }
        }
        #endregion // Properties

        #region Overrides
        protected override void OnAssignValuesComplete() {
            // Runs after the column values are assigned and before the base completes. A row with
            // zero or several behavior columns is therefore rejected as soon as it is read.
            EnsureNoConflictingSetupBehaviors();

            base.OnAssignValuesComplete();
        }
        #endregion // Overrides

        #region Methods - Setup
        private void EnsureNoConflictingSetupBehaviors() {
            // Example: when the device and INF section columns are both non-blank, the count is 2,
            // so each flag is logged and an exception is thrown. When none is set, the count is 0
            // and the method throws at once.
            int conflictingSetupBehaviorCount = 0;

            if (IsDeviceDriver) conflictingSetupBehaviorCount++;
            if (IsInfSectionDriver) conflictingSetupBehaviorCount++;
            if (IsNetworkConfigurationDriver) conflictingSetupBehaviorCount++;

            if (conflictingSetupBehaviorCount == 0) {
                throw new InstallerException("A driver must have a type of setup behavior specified. Driver: " + Id);
            } else if (conflictingSetupBehaviorCount > 1) {
                Log.WriteLine("A driver cannot have more than one type of setup behavior specified. Driver: " + Id);
                Log.WriteLine("          Device driver setup: " + IsDeviceDriver.ToString());
                Log.WriteLine("            Inf section setup: " + IsInfSectionDriver.ToString());
                Log.WriteLine("  Network configuration setup: " + IsNetworkConfigurationDriver.ToString());
                throw new InstallerException("A driver cannot have more than one type of setup behavior specified. See details above.");
            }
        }

        private DriverSetup GetSetup() {
            IntPtr windowHandle = IntPtr.Zero;
            string driverSetupFilePath = null;
            DriverSetup driverSetup = null;

            // WINDOWHANDLE is parsed as a long. When there is no session or the property is not
            // numeric, the handle stays IntPtr.Zero.
            if (long.TryParse(Context?.Session != null ? CustomActionProperties.GetProperty(Context.Session, "WINDOWHANDLE") : null, out long longWindowHandle)) {
                windowHandle = new IntPtr(longWindowHandle);
            }
            // The ?? chain takes the first non-null path, not the first that exists. A stale
            // user-selected path therefore hides a valid redirected one, and the choice falls
            // through to the tracked driver store copy, then to the extract path. File.Exists
            // returns false for null.
            if (File.Exists(UserSelectedSetupFilePath ?? RedirectedSetupFilePath ?? SetupFilePath)) {
                driverSetupFilePath = UserSelectedSetupFilePath ?? RedirectedSetupFilePath ?? SetupFilePath;
            } else if (File.Exists(TrackedDriverStoreLocation)) {
                driverSetupFilePath = TrackedDriverStoreLocation;
            } else if (File.Exists(SetupFile.ExtractPath)) {
                driverSetupFilePath = SetupFile.ExtractPath;
            }

            // When no candidate file exists the result is null, and GetDriversToRemove checks for
            // that.
            if (File.Exists(driverSetupFilePath)) {
                // Only one branch can apply, because EnsureNoConflictingSetupBehaviors allows
                // exactly one behavior column.
                if (IsDeviceDriver) {
                    driverSetup = new DeviceDriverSetup(driverSetupFilePath) {
                        PreferDifx = DeviceDriverSetupBehavior.PreferDifx,
                        SetupDiFlags = DeviceDriverSetupBehavior.SetupDiFlags,
                        DifxFlags = DeviceDriverSetupBehavior.DifxFlags,
                        WindowHandle = windowHandle
                    };
                } else if (IsInfSectionDriver) {
                    driverSetup = new DriverSectionSetup(driverSetupFilePath) {
                        Mode = InfSectionSetupBehavior.Mode,
                        InstallSection = InfSectionSetupBehavior.InstallSection,
                        UninstallSection = InfSectionSetupBehavior.UninstallSection
                    };
                } else if (IsNetworkConfigurationDriver) {
                    driverSetup = new NetworkConfigurationSetup(driverSetupFilePath);
                }
            }

            return driverSetup;
        }
        private string GetInstalledSetupFilePath() {
            // Prefers the locations reported by the current Setup, then those recorded under the
            // tracking key, and returns null when no candidate file exists.
            if (File.Exists(Setup.DriverStoreLocation)) {
                return Setup.DriverStoreLocation;
            } else if (File.Exists(Setup.PublishedLocation)) {
                return Setup.PublishedLocation;
            }

            string setupFilePath;

            if (File.Exists(setupFilePath = GetTrackingKeyRow(TrackedValue.DriverStoreLocation)?.GetValue() as string)) {
                return setupFilePath;
            } else if (File.Exists(setupFilePath = GetTrackingKeyRow(TrackedValue.PublishedLocation)?.GetValue() as string)) {
                return setupFilePath;
            }

            return null;
        }
        private bool GetIsInstallRequested() {
            // Install and Modify follow InstallAction, an upgrade install needs any
            // UpgradeInstallAction other than None, and Repair follows RepairAction. In each case
            // the component's own request state decides, and any other action yields false.
            var action = CustomActionProperties.GetAction(CustomActionProperties.GetExecutionContext(Context.Session));

            if (action == ExecutionContext.Install || action == ExecutionContext.Modify) {
                if (CustomSetupBehavior.InstallAction == InstallActionBehavior.Install) {
                    return Component.IsInstallRequested;
                }
            } else if (action == ExecutionContext.UpgradeInstall) {
                if (CustomSetupBehavior.UpgradeInstallAction != UpgradeInstallActionBehavior.None) {
                    return Component.IsInstallRequested;
                }
            } else if (action == ExecutionContext.Repair) {
                if (CustomSetupBehavior.RepairAction == RepairActionBehavior.Install) {
                    return Component.IsRepairRequested;
                }
            }

            return false;
        }
        private bool GetIsUninstallRequested() {
            // Modify counts here as well as in GetIsInstallRequested, so the component's request
            // state is what separates the two.
            var executionContext = CustomActionProperties.GetExecutionContext(Context.Session);
            var action = CustomActionProperties.GetAction(executionContext);

            if (action == ExecutionContext.Uninstall || action == ExecutionContext.Modify) {
                if (CustomSetupBehavior.UninstallAction == UninstallActionBehavior.Uninstall) {
                    return Component.IsUninstallRequested;
                }
            } else if (action == ExecutionContext.UpgradeUninstall) {
                if (CustomSetupBehavior.UpgradeUninstallAction == UpgradeUninstallActionBehavior.Uninstall) {
                    return Component.IsUninstallRequested;
                }
            }

            return false;
        }
        public void SetRequestState(InstallState requestState) {
            // Changes the request state through the component only. The values IsInstallRequested
            // and IsUninstallRequested have already cached in this row are not reset.
            Component.SetRequestStateRecursively(requestState);
        }
        #endregion // Methods - Setup

        #region Methods - SDF
        private RegistryRow GetTrackingKeyRow() {
            return GetTrackingKeyRow(TrackedValue.None);
        }
        /// <summary>
        /// With a TrackingKeyPath, the row is derived from TrackingKey through CreateSubKeyRow,
        /// passing the value's enum name. Otherwise it is looked up in the Registry table by a
        /// derived key. Example: Id Driver.Net with PublishedLocation gives
        /// Registry.Net.PublishedLocation; Id Net with None gives Registry.Net.
        /// </summary>
        private RegistryRow GetTrackingKeyRow(TrackedValue trackedValue) {
            if (TrackingKeyPath != null) {
                if (trackedValue != TrackedValue.None) {
                    return TrackingKey.CreateSubKeyRow(null, trackedValue.ToString(), null);
                } else {
                    return TrackingKey;
                }
            } else {
                var leadingDriverIdentifier = "Driver.";
                var driverId = Id.StartsWith(leadingDriverIdentifier) ? Id.Substring(leadingDriverIdentifier.Length) : Id;
                var key = $"Registry.{driverId}";

                if (trackedValue != TrackedValue.None) {
                    key += '.' + trackedValue.ToString();
                }

                return RegistryTable.GetTable(Context)[key];
            }
        }
        public void RegisterWithSDFTracking() {
            // Legacy IIF rows keep their old tracking and are never written to here.
            if (IsLegacyIIFDriver) return;

            var trackingKeyName = TrackingKey?.Key;

            if (!_String.IsBlank(trackingKeyName)) {
                RegisterWithSDFTracking_Products();

                // Both tracking values are overwritten with the current Setup's locations, so
                // Setup must resolve here. Tracking rows that are not found are skipped by the ?.
                // operator.
                GetTrackingKeyRow(TrackedValue.DriverStoreLocation)?.SetValue(Setup.DriverStoreLocation);
                GetTrackingKeyRow(TrackedValue.PublishedLocation)?.SetValue(Setup.PublishedLocation);

                Log.WriteLine("    Registered driver with SDF Tracking. Key: {0}", trackingKeyName.Split('\\').LastOrDefault());
            } else {
                Log.WriteLine("    Could not find driver tracking key: {0}", Id);
            }
        }
        private void RegisterWithSDFTracking_Products() {
            var productCodeListForRegistration = new List<string>();
            var registeredProducts = new List<string>();

            if (IsLegacyIIFDriver) return;

            // Explicit products take precedence. Otherwise the session's ProductCode is used,
            // falling back to the database property, and only when the result is not null.
            if (UnregisterFromProducts.Any()) {
                registeredProducts.AddRange(UnregisterFromProducts);
            } else {
                registeredProducts.AddIf((Context?.Session != null ? CustomActionProperties.GetProductCode(Context.Session) : null)
                    ?? (Context?.Database != null ? MsiProperties.GetProductCode(Context.Database) : null),
                    productCode => productCode != null);
            }

            if (!registeredProducts.Any()) return;

            var trackingProductsRow = GetTrackingKeyRow(TrackedValue.Products);
            var productAssociationsValue = trackingProductsRow?.GetValue();

            // Nothing is written when the Products value is missing, so registration only extends
            // an existing list.
            if (productAssociationsValue != null) {
                if (productAssociationsValue is string[] productArray) {
                    productCodeListForRegistration.AddRange(productArray);
                } else if (productAssociationsValue is string productString) {
                    productCodeListForRegistration.Add(productString);
                }

                productCodeListForRegistration.AddRange(registeredProducts);
                productCodeListForRegistration.RemoveAll(productCode => _String.IsBlank(productCode));
                // Example: a stored "{A}" plus registered {"{B}","{A}"} gives {"{A}","{B}","{A}"}.
                // Blanks are dropped, Distinct with GuidComparer keeps first occurrences, and
                // {"{A}","{B}"} is written as a multi-string value.
                productCodeListForRegistration = productCodeListForRegistration.Distinct(new GuidComparer()).ToList();

                trackingProductsRow.SetValue(productCodeListForRegistration.ToArray(), RegistryValueKind.MultiString);
            }
        }
        public void UnregisterWithSDFTracking() {
            var unregisteringProductCodeList = new List<string>();
            var unregisteredProducts = new List<string>();

            if (IsLegacyIIFDriver) return;

            if (UnregisterFromProducts.Any()) {
                unregisteredProducts.AddRange(UnregisterFromProducts);
            } else {
                unregisteredProducts.AddIf((Context?.Session != null ? CustomActionProperties.GetProductCode(Context.Session) : null)
                    ?? (Context?.Database != null ? MsiProperties.GetProductCode(Context.Database) : null),
                    productCode => productCode != null);
            }

            // A missing ProductCode is logged and tolerated rather than thrown.
            if (!unregisteredProducts.Any()) {
                Log.WriteLine("    Unable to unregister driver with SDF Tracking: {0}", Id);
                Log.WriteLine("        Unable to retrieve ProductCode. Not an issue, continuing.");
                return;
            }

            var driverTrackingKeyRow = GetTrackingKeyRow(TrackedValue.Products);
            var driverTrackingKeyValue = driverTrackingKeyRow?.GetValue();

            if (driverTrackingKeyValue != null) {
                if (driverTrackingKeyValue is string[] products) {
                    unregisteringProductCodeList.AddRange(products);
                } else if (driverTrackingKeyValue is string product) {
                    unregisteringProductCodeList.Add(product);
                }

                unregisteringProductCodeList.RemoveAll(productCode => _String.IsBlank(productCode));
                // Intersect returns the stored spellings of the matching codes, so the plain
                // Except on the next line can remove them even though it compares strings exactly.
                // Example: stored {"{A}","{B}"} with {"{B}"} unregistering writes {"{A}"};
                // removing the last product writes an empty list.
                unregisteredProducts = unregisteringProductCodeList.Intersect(unregisteredProducts, new GuidComparer()).ToList();
                unregisteringProductCodeList = unregisteringProductCodeList.Except(unregisteredProducts).ToList();

                driverTrackingKeyRow.SetValue(unregisteringProductCodeList.ToArray(), RegistryValueKind.MultiString);

                Log.WriteLine("    Unregistered driver with SDF Tracking. Key: {0}", driverTrackingKeyRow.Key.Split('\\').LastOrDefault());
            }
        }
        private List<DriverRow> GetDriversToRemove() {
            var driversToRemove = new List<DriverRow>();

            // Each guard returns the empty list. Removal only happens on an upgrade install with a
            // session, a removing upgrade action and a resolvable Setup.
            if (RemovesPreviousDriver == false) return driversToRemove;
            if (Context?.Session == null) return driversToRemove;
            if (CustomActionProperties.GetAction(CustomActionProperties.GetExecutionContext(Context.Session)) != ExecutionContext.UpgradeInstall) return driversToRemove;
            if (Setup == null) return driversToRemove;

            var productsBeingUpgraded = CustomActionProperties.GetProductsBeingUpgraded(Context.Session);

            if (!productsBeingUpgraded.Any()) return driversToRemove;

            // Both the current product's tracking key and the legacy v1 key are searched. Null
            // roots are dropped, and DistinctPaths keeps a subkey reached through both roots from
            // being visited twice.
            var driverTrackingKeys = new List<RegistryRow>() {
                RegistryTable.GetTable(Context).DriverTrackingKey,
                RegistryTable.LegacySDFDriverTrackingKeyv1
            }.Where(driverTrackingKeyRow => driverTrackingKeyRow != null);
            var trackingKeys = driverTrackingKeys.SelectMany(driverTrackingKeyRow => driverTrackingKeyRow.EnumerateSubKeys(false, true))
                .DistinctPaths();

            foreach (var registryKey in trackingKeys) {
                // Registry.GetValue returns null when the key is missing and the empty-array
                // default when the value is missing, so a key without products is skipped either
                // way.
                var products = Registry.GetValue(registryKey, "Products", new string[0]) as string[];

                if (products != null && products.Intersect(productsBeingUpgraded, new GuidComparer()).Any()) {
                    var driverStoreLocation = Registry.GetValue(registryKey, "DriverStoreLocation", null) as string;

                    if (File.Exists(driverStoreLocation)) {
                        // A tracked driver qualifies only when the new setup also reports a driver
                        // at the same store location, compared with PathComparer. The first match
                        // adds the row and ends the inner scan.
                        foreach (var sdfDriver in Setup.InstalledDrivers) {
                            if (PathComparer.IsEquivalent(sdfDriver.Setup.DriverStoreLocation, driverStoreLocation)) {
                                driversToRemove.AddIf(CreateDriverRowFromInstalledProduct(registryKey), driverToRemove => driverToRemove != null);
                                break;
                            }
                        }
                    }
                }
            }

            // Legacy IIF rows are matched the same way, against their TrackedDriverStoreLocation.
            foreach (var legacyIifDriver in GetLegacyIIFDrivers()) {
                foreach (var sdfDriver in Setup.InstalledDrivers) {
                    if (PathComparer.IsEquivalent(sdfDriver.Setup.DriverStoreLocation, legacyIifDriver.TrackedDriverStoreLocation)) {
                        driversToRemove.Add(legacyIifDriver);
                        break;
                    }
                }
            }

            // Redirects each removal to its copy under RollbackCache. Example: a tracked location
            // ...\FileRepository\net.inf_x\net.inf becomes RollbackCache\net.inf_x\net.inf, built
            // from the parent folder that PopulateRollbackCache passes to CopyTo.
            foreach (var driverToRemove in driversToRemove) {
                var fileName = Path.GetFileName(driverToRemove.TrackedDriverStoreLocation);
                var parentDirectoryName = System.IO.Directory.GetParent(driverToRemove.TrackedDriverStoreLocation).Name;

                driverToRemove.SetupFilePath = Path.Combine(RollbackCache, parentDirectoryName, fileName);
            }

            return driversToRemove;
        }
        private List<DriverRow> GetLegacyIIFDrivers() {
            string legacySdfProductsPath = @"Software\Intel\IIF\Products";
            var driversToRemove = new List<DriverRow>();
            string driverStoreLocation;
            DriverRow driverRow;
            // Upgraded product codes are normalized to upper-case braced GUID text, e.g.
            // abcd...-... becomes {ABCD...-...}, and unparsable codes are dropped. Subkey names
            // are compared to this text exactly.
            var productsBeingUpgraded = CustomActionProperties.GetProductsBeingUpgraded(Context.Session)
                .Select(productCode => Guid.TryParse(productCode, out var productGuid) ? productGuid.ToString("B").ToUpperInvariant() : null)
                .Where(productCode => !_String.IsBlank(productCode));

            // The walk goes through the legacy products key, one subkey per platform product code,
            // then product code subkeys. Each of those has a Drivers subkey with one value per
            // driver GUID whose data is the driver store location. A missing root yields an empty
            // list.
            using (var legacySdfDriverTrackingKeys = Registry.LocalMachine.OpenSubKey(legacySdfProductsPath)) {
                if (legacySdfDriverTrackingKeys == null) return driversToRemove;

                foreach (var platformProductCode in legacySdfDriverTrackingKeys.GetSubKeyNames()) {
                    using (var legacySdfDriverTrackingKey = legacySdfDriverTrackingKeys.OpenSubKey(platformProductCode)) {
                        if (legacySdfDriverTrackingKey == null) continue;

                        foreach (var productCode in legacySdfDriverTrackingKey.GetSubKeyNames()) {
                            if (productsBeingUpgraded.Contains(productCode)) {
                                var productContext = MsiDatabaseQueryContext.FromProductCode(productCode);

                                if (productContext != null) {
                                    // The rows built here copy what they need, so the product's
                                    // database is closed with the key.
                                    using (productContext.Database)
                                    using (var legacySdfDriverTrackingProductKey = legacySdfDriverTrackingKey.OpenSubKey(Path.Combine(productCode, "Drivers"))) {
                                        if (legacySdfDriverTrackingProductKey == null) continue;

                                        var drivers = legacySdfDriverTrackingProductKey.GetValueNames().Where(valueName => !_String.IsBlank(valueName));

                                        if (drivers.Count() == 0) continue;

                                        foreach (var driverGuid in drivers) {
                                            // Value names that are not GUIDs, or whose data is not
                                            // an existing file, are skipped.
                                            if (Guid.TryParse(driverGuid, out var _)) {
                                                if (File.Exists(driverStoreLocation = legacySdfDriverTrackingProductKey.GetValue(driverGuid, null) as string)) {
                                                    // The component is looked up by ComponentId as
                                                    // stored, then again in upper case.
                                                    var componentId = MsiProperties.GetStringValue(productContext.Database, "Component", "Component", $"ComponentId='{driverGuid}'")
                                                        ?? MsiProperties.GetStringValue(productContext.Database, "Component", "Component", $"ComponentId='{driverGuid.ToUpperInvariant()}'");

                                                    // The new row copies this row's behavior columns, so
                                                    // the old driver is removed with the same kind of
                                                    // setup. It also gets an empty DriversToRemove, so
                                                    // it never searches further.
                                                    driverRow = new DriverRow() {
                                                        Component_ = componentId,
                                                        TrackedDriverStoreLocation = driverStoreLocation,
                                                        CustomSetupBehaviorFieldValue = CustomSetupBehaviorFieldValue,
                                                        DeviceDriverSetupBehaviorFieldValue = DeviceDriverSetupBehaviorFieldValue,
                                                        InfSectionSetupBehaviorFieldValue = InfSectionSetupBehaviorFieldValue,
                                                        NetworkConfigurationSetupBehaviorFieldValue = NetworkConfigurationSetupBehaviorFieldValue,
                                                        DriversToRemove = new List<DriverRow>(),
                                                        TrackingKey = new RegistryRow() {
                                                            Root = RegistryRoot.LocalMachine,
                                                            Key = Path.Combine(legacySdfProductsPath, platformProductCode, productCode, "Drivers"),
                                                            Name = driverGuid,
                                                            Value = driverStoreLocation
                                                        }
                                                    };

                                                    // The Driver key is read from that product's Driver
                                                    // table by component, or left empty when no row is
                                                    // found.
                                                    driverRow.IdValues.Add("Driver",
                                                        MsiProperties.GetStringValue(productContext.Database, "Driver", "Driver", $"Component_='{componentId}'") ?? string.Empty);

                                                    driversToRemove.Add(driverRow);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return driversToRemove;
        }
        private DriverRow CreateDriverRowFromInstalledProduct(string registryKeyPath) {
            // Returns null when the path is blank, or when the key has no Products multi-string or
            // no DriverStoreLocation.
            if (string.IsNullOrWhiteSpace(registryKeyPath)) return null;

            var productCodes = Registry.GetValue(registryKeyPath, "Products", null) as string[];

            if (productCodes == null) return null;

            var driverStoreLocation = Registry.GetValue(registryKeyPath, "DriverStoreLocation", null) as string;
            
            if (driverStoreLocation == null) return null;

            foreach (var productCode in productCodes) {
                // Each listed product is opened in turn and its Driver table searched. The first
                // row whose tracked location matches is returned.
                var productContext = MsiDatabaseQueryContext.FromProductCode(productCode);

                if (productContext != null) {
                    try {
                        var productDrivers = DriverTable.GetTable(productContext);

                        foreach (var driverRow in productDrivers) {
                            // The candidate's TrackedDriverStoreLocation is read through that
                            // product's own Registry table, because TrackingKeyPath is set only
                            // after the match.
                            if (PathComparer.IsEquivalent(driverStoreLocation, driverRow.TrackedDriverStoreLocation)) {
                                // From here on, the returned row tracks through this registry key.
                                // Only the products being upgraded are unregistered, so other
                                // products keep their claims on the driver.
                                driverRow.TrackingKeyPath = registryKeyPath;
                                driverRow.UnregisterFromProducts = productCodes.Intersect(CustomActionProperties.GetProductsBeingUpgraded(Context.Session), new GuidComparer()).ToArray();

                                return driverRow;
                            }
                        }
                    } catch { }

                    // Reached only when no row matched, so the database is closed, ignoring
                    // errors. A returned row keeps its product context open.
                    try {
                        productContext?.Database?.Dispose();
                    } catch { }
                }
            }

            return null;
        }
        public void PopulateRollbackCache() {
            // The guards match DeleteRollbackCache, so the cache is created and deleted under the
            // same conditions. Reading DriversToRemove here computes the list if it was not set.
            if (!RemovesPreviousDriver) return;
            if (Context?.Session == null) return;
            if (CustomActionProperties.GetAction(CustomActionProperties.GetExecutionContext(Context.Session)) != ExecutionContext.UpgradeInstall) return;
            if (!DriversToRemove.Any()) return;

            Log.WriteLine("Populating rollback cache: {0}", Id);

            // A failure for one driver is logged and the loop moves on, so the remaining drivers
            // are still cached.
            foreach (var driverRow in DriversToRemove) {
                try {
                    Log.WriteLine("    Caching driver: {0}", driverRow.Id);
                    Log.WriteLine("        Driver store location: {0}", driverRow.TrackedDriverStoreLocation ?? "<null>");

                    if (File.Exists(driverRow.TrackedDriverStoreLocation)) {
                        // Copies the whole folder containing the tracked setup file into
                        // RollbackCache, not only the file itself.
                        var trackedSourceDirectory = new Folder(System.IO.Directory.GetParent(driverRow.TrackedDriverStoreLocation).FullName);
                        var rollbackCacheDirectory = trackedSourceDirectory.CopyTo(RollbackCache);

                        Log.WriteLine("        Cache directory:       {0}", rollbackCacheDirectory.FullName);
                    }
                } catch (Exception ex) {
                    Log.WriteException("An error occurred while populating the rollback cache.");
                    Log.WriteException(ex);
                }
            }
        }
        public void DeleteRollbackCache() {
            if (!RemovesPreviousDriver) return;
            if (Context?.Session == null) return;
            if (CustomActionProperties.GetAction(CustomActionProperties.GetExecutionContext(Context.Session)) != ExecutionContext.UpgradeInstall) return;
            if (!DriversToRemove.Any()) return;

            try {
                Log.WriteLine("Deleting rollback cache: {0}", Id);
                Log.WriteLine("    Cache directory: {0}", RollbackCache);

                // Deletes the whole cache recursively. A missing directory or a locked file is
                // logged rather than rethrown.
                System.IO.Directory.Delete(RollbackCache, true);
            } catch (Exception ex) {
                Log.WriteException("An error occurred while deleting the rollback cache.");
                Log.WriteException(ex);
            }
        }
        #endregion // Methods - SDF

        #region Methods - Re-Sourcing
        public void ResolveSetupFilePath(string redirectedDriverSource = null) {
            Log.WriteLine("Resolving driver setup file location for {0}. Driver: {1}", SetupFile.FileName, Id);

            // Resets all three paths and the cached Setup before searching, so repeated calls
            // start from the packaged target path.
            SetupFilePath = SetupFile.TargetPath;
            RedirectedSetupFilePath = null;
            UserSelectedSetupFilePath = null;
            _Setup = null;

            if (!_String.IsBlank(redirectedDriverSource)) {
                // The top level of the source is tried first; only when it yields nothing is the
                // whole tree searched.
                var discoveredSetupFilePaths = Folder.GetFilesSafe(redirectedDriverSource, SetupFile.FileName, SearchOption.TopDirectoryOnly);

                if (discoveredSetupFilePaths.Length == 0) {
                    discoveredSetupFilePaths = Folder.GetFilesSafe(redirectedDriverSource, SetupFile.FileName, SearchOption.AllDirectories);
                }

                // A single match becomes the redirected path. Several matches ask the user and
                // otherwise fall back to the first; no match asks the user and otherwise keeps the
                // packaged path.
                if (discoveredSetupFilePaths.Length == 1) {
                    RedirectedSetupFilePath = discoveredSetupFilePaths.First();

                    Log.WriteLine("    Re-sourced driver setup file.");
                } else if (discoveredSetupFilePaths.Length > 1) {
                    if ((UserSelectedSetupFilePath = PromptUserToSelectSetupFile(discoveredSetupFilePaths)) != null) {
                        Log.WriteLine("    Found multiple re-sourced driver setup files, user selected one.");
                    } else {
                        RedirectedSetupFilePath = discoveredSetupFilePaths.First();

                        Log.WriteLine("    Found multiple re-sourced driver setup files, using the first one.");
                    }
                } else if ((UserSelectedSetupFilePath = PromptUserForSetupFile()) != null) {
                    Log.WriteLine("    User selected driver setup file.");
                } else {
                    Log.WriteLine("    Found no re-sourced driver setup file, using packaged setup file instead.");
                }
            }

            Log.WriteLine("    Resolved driver setup file location.");
            // Logs the path that GetSetup will try first.
            Log.WriteLine("        {0}", UserSelectedSetupFilePath ?? RedirectedSetupFilePath ?? SetupFilePath);
        }
        private string PromptUserToSelectSetupFile(IEnumerable<string> setupFiles) {
            return null;
        }
        private string PromptUserForSetupFile() {
            return null;
        }
        #endregion // Methods - Re-Sourcing

        #region Nested Types
        /// <summary>
        /// Names of the values kept under a driver's tracking key; None selects the key row itself.
        /// The names are used as text in registry keys, so renaming a member changes the key that
        /// is looked up.
        /// </summary>
        private enum TrackedValue {
            None,
            DriverStoreLocation,
            PublishedLocation,
            Products
        }
        #endregion // Nested Types
    }
}

/*
 * Wraps the bootstrapper engine's string, numeric and version variables in typed properties, so
 * setup and UI code read and write bundle state through one object. Getters go through the OrNull
 * helpers, which check that a variable exists, log any engine exception and return null; each
 * property then applies its own default. Setters write straight to the engine. The constructor
 * must run first: it stores the engine, writes enum members as numeric variables and, for an
 * installed bundle, copies the bundle version into InstalledVersion. A few properties cache file
 * paths, and the install-folder properties go through reserved variables that hold the name of the
 * real variable.
 */
using System.Collections.ObjectModel;
using Intel.Deployment.WindowsInstaller;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Intel.Deployment.Bootstrapper
{
    public class BundleInfo
    {
        #region Default values
        /// <summary>
        /// Resource ids returned by the ResourceId_ properties when the matching ResourceString_
        /// variable is unset.
        /// </summary>
        private const string DefaultResourceId_ProductName = "ProductName";
        private const string DefaultResourceId_License = "license.txt";
        private const string DefaultResourceId_Readme = "readme.txt";

        /// <summary>
        /// Fallbacks for the SupportedAction_ getters when the bundle declares no such variable, so
        /// modify, repair and uninstall all read as offered by default.
        /// </summary>
        internal const bool Default_SupportedAction_Modify = true;
        internal const bool Default_SupportedAction_Repair = true;
        internal const bool Default_SupportedAction_Uninstall = true;
        #endregion

        // Bundle variables
        #region Bundle variables
        public List<string> InstalledProductCodes { get; } = new List<string>();
        #endregion

        /// <summary>
        /// Names of engine variables used by this class and its callers. Of the WixBundle names,
        /// only Name has a setter here; Tag, IsElevated, IsAlreadyInstalled, Version, ProviderKey
        /// and LogFile are read-only properties.
        /// </summary>
        public static class VariableNames
        {
            public const string Name = "WixBundleName";
            public const string Tag = "WixBundleTag";
            public const string IsElevated = "WixBundleElevated";
            public const string IsAlreadyInstalled = "WixBundleInstalled";
            public const string Version = "WixBundleVersion";
            public const string ProviderKey = "WixBundleProviderKey";
            public const string LogFile = "WixBundleLog";

            public const string Action = "SDPAction";
            public const string Display = "SDPDisplay";
            public const string Restart = "SDPRestart";
            public const string Resume = "SDPResume";

            public const string InstalledVersion = "SDPInstalledVersion";
            public const string IsDowngrade = "SDPIsDowngrade";
            public const string DowngradesForbidden = "SDPDowngradesForbidden";
            public const string RestartConflict = "SDPRestartConflict";

            public const string LaunchApplication = "SDPLaunchApplication";
            public const string LaunchApplicationExeId = "SDPLaunchApplicationExeId";
            public const string LaunchApplicationArgs = "SDPLaunchApplicationArgs";
            public const string LaunchApplicationUIEnabled = "SDPLaunchApplicationUIEnabled";

            public const string AutoRetryTimeLimit = "AutoRetryTimeLimit";

            public const string FeatureSet = "FeatureSet";

            public const string WindowHandle = "WindowHandle";


            /// <summary>
            /// Prefix constants are joined with an item id to form per-item variable names;
            /// GetFeatureTreeInfo builds its names the same way from CommonUI_FeatureTree plus "_".
            /// </summary>
            public const string PackagePropertyPrefix = "PackageInfo_";
            public const string ResourceStringPrefix = "ResourceString_";
            public const string ResourceString_ProductName = "ResourceString_ProductName";
            public const string ResourceString_License = "ResourceString_License";
            public const string ResourceString_Readme = "ResourceString_Readme";
            public const string RelatedBundlePrefix = "SDPRelatedBundle_";


            /// <summary>
            /// Reserved variable intended for the BM Framework's UI pages/nodes.
            /// </summary>
            public const string CommonUI_License = "CommonUI_License";
            /// <summary>
            /// Reserved variable intended for the BM Framework's UI pages/nodes.
            /// </summary>
            public const string CommonUI_Readme = "CommonUI_Readme";
            /// <summary>
            /// Reserved variable intended for the BM Framework's UI pages/nodes.
            /// </summary>
            public const string CommonUI_Destination = "CommonUI_Destination";
            /// <summary>
            /// Reserved variable intended for the BM Framework's UI pages/nodes.
            /// </summary>
            public const string CommonUI_FeatureTree = "CommonUI_FeatureTree";
            /// <summary>
            /// Reserved variable intended for the BM Framework's UI pages/nodes.
            /// </summary>
            public const string SupportedAction_Modify = "SupportedAction_Modify";
            /// <summary>
            /// Reserved variable intended for the BM Framework's UI pages/nodes.
            /// </summary>
            public const string SupportedAction_Repair = "SupportedAction_Repair";
            /// <summary>
            /// Reserved variable intended for the BM Framework's UI pages/nodes.
            /// </summary>
            public const string SupportedAction_Uninstall = "SupportedAction_Uninstall";

            /// <summary>
            /// Reserved variable that traces the variable holding the Bundle-defined install folder.
            /// </summary>
            public const string Reserved_InstallFolder = "ReservedVarName_InstallFolder";
            /// <summary>
            /// Reserved variable that traces the variable holding the Bundle-defined default install folder.
            /// </summary>
            public const string Reserved_DefaultInstallFolder = "ReservedVarName_DefaultInstallFolder";
        }


        /// <summary>
        /// Engine whose variable tables back every property; it is assigned only in the
        /// constructor.
        /// </summary>
        private Engine Engine;

        public BundleInfo(Engine engine)
        {
            // The null check must come before everything else, because each later step, including
            // the enum writes, reads or writes engine variables.
            if (engine != null)
            {
                this.Engine = engine;
            }
            else { throw new NullReferenceException("The engine cannot be null."); }

            // Writes one numeric variable per enum member, named TypeName_MemberName. For example,
            // a Display member Full becomes Display_Full and holds that member's integer value.
            AssignEnumValuesToVariables();

            Packages = new ObservableDictionary<string, Package>();

            // For an installed bundle, InstalledVersion is seeded from WixBundleVersion and stored
            // in the version table under SDPInstalledVersion.
            if (IsAlreadyInstalled) {
                InstalledVersion = Version;
            }
        }


        //
        //  General bundle properties
        //
        #region General bundle properties

        public string Name {
            // Null when the variable is unset; an existing empty string is returned as is.
            get { return GetStringOrNull(VariableNames.Name); }
            set { SetString(VariableNames.Name, value); }
        }

        public string Tag {
            get { return GetStringOrNull(VariableNames.Tag); }
        }

        public bool IsElevated {
            get { return GetBoolean(VariableNames.IsElevated); }
        }

        public bool IsAlreadyInstalled {
            get { return GetBoolean(VariableNames.IsAlreadyInstalled); }
        }

        public Version Version {
            get { return GetVersionOrNull(VariableNames.Version); }
        }

        /// <summary>
        /// A Bundle-version-independent representation of its installed version.
        /// </summary>
        public Version InstalledVersion {
            get { return GetVersionOrNull(VariableNames.InstalledVersion); }
            set { SetVersion(VariableNames.InstalledVersion, value); }
        }

        public bool IsDowngrade {
            get { return GetBoolean(VariableNames.IsDowngrade); }
            set { SetBoolean(VariableNames.IsDowngrade, value); }
        }

        public bool DowngradesForbidden {
            get { return GetBoolean(VariableNames.DowngradesForbidden); }
            set { SetBoolean(VariableNames.DowngradesForbidden, value); }
        }

        public bool RestartConflict {
            get { return GetBoolean(VariableNames.RestartConflict); }
            set { SetBoolean(VariableNames.RestartConflict, value); }
        }

        /// <summary>
        /// The Bundle Installer Framework's API version.
        /// </summary>
        public Version SetupFrameworkVersion {
            // Version of the assembly that contains this class, whatever BA type is running.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public bool HasCustomBA {
            // True when BA.Current's runtime type is a derived type rather than BA itself.
            get { return BA.Current.GetType() != typeof(BA); }
        }

        /// <summary>
        /// The Bootstrapper Application's version.
        /// </summary>
        public Version BAVersion {
            // Reads the version of the assembly that defines BA.Current's runtime type; the
            // null-conditional operators turn a missing assembly or name into null.
            get { return Assembly.GetAssembly(BA.Current.GetType())?.GetName()?.Version; }
        }

        public string FeatureSet {
            get { return GetStringOrNull(VariableNames.FeatureSet); }
        }

        public bool NDAFeatureSet {
            // Exact, case-sensitive comparison: "nda" or an unset FeatureSet gives false.
            get { return FeatureSet == "NDA"; }
        }

        public IntPtr WindowHandle {
            // A missing variable reads as 0, which is IntPtr.Zero. The setter stores the handle as
            // a 64-bit number, so the value fits on both 32- and 64-bit processes.
            get { return new IntPtr(GetNumberOrNull(VariableNames.WindowHandle).GetValueOrDefault()); }
            set { SetNumber(VariableNames.WindowHandle, value.ToInt64()); }
        }

        //
        //  External resources properties
        //
        private string _ExecutableLocation;
        /// <summary>
        /// Resolved once and then cached. The order is WixBundleSourceProcessPath, then
        /// WixBundleOriginalSource, then the current process's main module. File.Exists returns
        /// false for null, so an unset variable just moves on to the next candidate. The last
        /// candidate is kept even if it does not exist, and because the cache is then non-null it
        /// is never re-checked; the log line is written only for a file that exists.
        /// </summary>
        public string ExecutableLocation {
            get {
                if (_ExecutableLocation == null) {
                    _ExecutableLocation = GetStringOrNull("WixBundleSourceProcessPath");

                    if (!File.Exists(_ExecutableLocation)) {
                        _ExecutableLocation = GetStringOrNull("WixBundleOriginalSource");
                    }

                    if (!File.Exists(_ExecutableLocation)) {
                        _ExecutableLocation = Process.GetCurrentProcess().MainModule.FileName;
                    }

                    if (File.Exists(_ExecutableLocation)) {
                        Log.WriteLine("Found bundle exe file location: " + _ExecutableLocation);
                    }
                }

                return _ExecutableLocation;
            }
        }

        private string _PayloadDirectory;
        public string PayloadDirectory {
            get {
                if (_PayloadDirectory == null) {
                    // Directory of the assembly that holds this class, computed once. BADataFile
                    // and ManifestFile are both built from it.
                    _PayloadDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                return _PayloadDirectory;
            }
        }

        private string _BADataFile;
        public string BADataFile {
            get {
                if (_BADataFile == null) {
                    // Only the path is built here; whether the file exists is not checked.
                    _BADataFile = Path.Combine(PayloadDirectory, "BootstrapperApplicationData.xml");
                }

                return _BADataFile;
            }
        }

        private string _ManifestFile;
        public string ManifestFile {
            get {
                if (_ManifestFile == null) {
                    // The path is cached before any extraction, so later reads return it without
                    // looking at the file again.
                    _ManifestFile = Path.Combine(PayloadDirectory, "ExtractedBundleManifest.xml");

                    if (!File.Exists(_ManifestFile)) {
                        // Unpacks the cabinet entry named "0" from the bundle executable found by
                        // ExecutableLocation to that path, only when no copy already exists.
                        ExtractFile("0", _ManifestFile);
                    }
                }

                return _ManifestFile;
            }
        }

        /// <summary>
        /// Requests the BA to launch the device's application if the BA's loop is open; otherwise, the request is enqueued for processing when the BA loop is opened.
        /// </summary>
        /// <remarks>
        /// This property is overriden by a manifest (Control) flag 'SDPLaunchApplication' if there is any.
        /// </remarks>
        public bool LaunchApplication {
            // An explicit numeric or condition value always wins. When unset, the default is true
            // only if LaunchApplicationExeId is set, the current action is Install and the display
            // is Full; for example, a silent install with an exe id gives false.
            get { return GetBoolean(VariableNames.LaunchApplication, LaunchApplicationExeId != null && CommandSettings.Current.Action == SDPAction.Install && CommandSettings.Current.Display == Display.Full); }
            set { SetBoolean(VariableNames.LaunchApplication, value); }
        }

        /// <summary>
        /// Defines which custom action to call in the launch request.
        /// </summary>
        public string LaunchApplicationExeId {
            get { return GetStringOrNull(VariableNames.LaunchApplicationExeId); }
            set { SetString(VariableNames.LaunchApplicationExeId, value); }
        }

        /// <summary>
        /// Additional args to pass through to the launch request.
        /// </summary>
        public string LaunchApplicationArgs {
            get { return GetStringOrNull(VariableNames.LaunchApplicationArgs); }
            set { SetString(VariableNames.LaunchApplicationArgs, value); }
        }

        /// <summary>
        /// Allows finer control whether to show or supress the launch's UI.
        /// </summary>
        public bool LaunchApplicationUIEnabled {
            // When unset, follows LaunchApplication, including that property's computed default.
            get { return GetBoolean(VariableNames.LaunchApplicationUIEnabled, LaunchApplication); }
            set { SetBoolean(VariableNames.LaunchApplicationUIEnabled, value); }
        }

        public long AutoRetryTimeLimit {
            // Reads 0 when the variable is unset.
            get { return GetNumberOrNull(VariableNames.AutoRetryTimeLimit).GetValueOrDefault(); }
            set { SetNumber(VariableNames.AutoRetryTimeLimit, value); }
        }

        public string ProviderKey {
            get { return GetStringOrNull(VariableNames.ProviderKey); }
        }

        public string LogFile {
            get { return GetStringOrNull(VariableNames.LogFile); }
        }

        public string InstallFolder {
            get {
                // The reserved variable holds the name of the real variable. Its value is read
                // through the engine's formatter, so embedded [Var] references are expanded. A
                // missing or blank value gives null.
                string installFolder = GetFormattedStringOrNull_Reserved(VariableNames.Reserved_InstallFolder);
                if (String.IsNullOrWhiteSpace(installFolder))
                {
                    return null;
                }

                // A value not yet in MSI path form is normalized and written back to the real
                // variable, so the next read finds it already formatted. The write-back also
                // replaces any [Var] references with their expanded text.
                if (!MsiProperties.IsPathMsiFormatted(installFolder)) {
                    installFolder = MsiProperties.FormatPath(installFolder);
                    SetString_Reserved(VariableNames.Reserved_InstallFolder, installFolder);
                }

                return installFolder;
            }
            // Values are normalized on write, so a later get finds them already MSI-formatted.
            set { SetString_Reserved(VariableNames.Reserved_InstallFolder, MsiProperties.FormatPath(value)); }
        }

        public string DefaultInstallFolder {
            get {
                // Unlike InstallFolder there is no blank check here, so a missing value is also
                // passed to MsiProperties.
                var defaultInstallFolder = GetFormattedStringOrNull_Reserved(VariableNames.Reserved_DefaultInstallFolder);
                // Same normalize-and-write-back step as InstallFolder, so reading this property
                // can change the stored value.
                if (!MsiProperties.IsPathMsiFormatted(defaultInstallFolder)) {
                    defaultInstallFolder = MsiProperties.FormatPath(defaultInstallFolder);
                    SetString_Reserved(VariableNames.Reserved_DefaultInstallFolder, defaultInstallFolder);
                }

                return defaultInstallFolder;
            }
            set { SetString_Reserved(VariableNames.Reserved_DefaultInstallFolder, MsiProperties.FormatPath(value)); }
        }

        public string ResourceId_ProductName {
            // The ?? applies only to an unset variable; a variable holding an empty string returns
            // "" rather than the default id.
            get { return GetStringOrNull(VariableNames.ResourceString_ProductName) ?? DefaultResourceId_ProductName; }
            set { SetString(VariableNames.ResourceString_ProductName, value); }
        }

        public string ResourceId_License {
            get { return GetStringOrNull(VariableNames.ResourceString_License) ?? DefaultResourceId_License; }
            set { SetString(VariableNames.ResourceString_License, value); }
        }

        public string ResourceId_Readme {
            get { return GetStringOrNull(VariableNames.ResourceString_Readme) ?? DefaultResourceId_Readme; }
            set { SetString(VariableNames.ResourceString_Readme, value); }
        }

        public bool CommonUI_License {
            get { return GetBoolean(VariableNames.CommonUI_License); }
            set { SetBoolean(VariableNames.CommonUI_License, value); }
        }

        public bool CommonUI_Readme {
            get { return GetBoolean(VariableNames.CommonUI_Readme); }
            set { SetBoolean(VariableNames.CommonUI_Readme, value); }
        }

        public bool CommonUI_Destination {
            get { return GetBoolean(VariableNames.CommonUI_Destination); }
            set { SetBoolean(VariableNames.CommonUI_Destination, value); }
        }

        public bool CommonUI_FeatureTree {
            get { return GetBoolean(VariableNames.CommonUI_FeatureTree); }
            set { SetBoolean(VariableNames.CommonUI_FeatureTree, value); }
        }

        public bool SupportedAction_Modify {
            // Reads true when unset, through the Default_ constants; a stored 0 turns the action
            // off.
            get { return GetBoolean(VariableNames.SupportedAction_Modify, Default_SupportedAction_Modify); }
            set { SetBoolean(VariableNames.SupportedAction_Modify, value); }
        }

        public bool SupportedAction_Repair {
            get { return GetBoolean(VariableNames.SupportedAction_Repair, Default_SupportedAction_Repair); }
            set { SetBoolean(VariableNames.SupportedAction_Repair, value); }
        }

        public bool SupportedAction_Uninstall {
            get { return GetBoolean(VariableNames.SupportedAction_Uninstall, Default_SupportedAction_Uninstall); }
            set { SetBoolean(VariableNames.SupportedAction_Uninstall, value); }
        }
        #endregion

        //
        //  Packages collection
        //
        #region Packages collection
        public ObservableDictionary<string, Package> Packages { get; set; }
        #endregion

        #region Variable getters/setters

        //
        //  STR/FMT Getters
        //
        #region STR/FMT Getters

        public string GetStringOrNull(string variableName)
        {
            // Contains is checked before indexing, so a missing name gives null instead of an
            // engine error. Any exception is logged and also gives null, so callers only ever see
            // a string or null.
            try
            {
                if (!string.IsNullOrEmpty(variableName) && Engine.StringVariables.Contains(variableName))
                {
                    return Engine.StringVariables[variableName];
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
            return null;
        }

        public string GetFormattedStringOrNull(string variableName)
        {
            try
            {
                if (!string.IsNullOrEmpty(variableName) && Engine.StringVariables.Contains(variableName))
                {
                    // Wrapping the name in brackets makes the engine expand the variable and any
                    // references inside its value, instead of returning the raw text.
                    return Engine.FormatString("[" + variableName + "]");
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
            return null;
        }

        public Version GetVersionOrNull(string variableName)
        {
            if (!string.IsNullOrEmpty(variableName))
            {
                try
                {
                    // The string table is tried first and parsed with System.Version. "1.2.3"
                    // parses, but "1" or "v1" throws; the error is logged and the lookup falls
                    // through to the version table.
                    if (Engine.StringVariables.Contains(variableName))
                    {
                        return new Version(Engine.StringVariables[variableName]);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e);
                }
                try
                {
                    if (Engine.VersionVariables.Contains(variableName))
                    {
                        return Engine.VersionVariables[variableName];
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e);
                }
            }
            return null;
        }

        public long? GetNumberOrNull(string variableName)
        {
            try
            {
                if (!string.IsNullOrEmpty(variableName) && Engine.NumericVariables.Contains(variableName))
                {
                    // A numeric variable is returned as stored; a missing name or an engine
                    // exception gives null.
                    return Engine.NumericVariables[variableName];
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
            return null;
        }

        /// <returns>False is returned when value is not found.</returns>
        public bool GetBoolean(string variableName)
        {
            return GetBoolean(variableName, false);
        }

        /// <returns>The default value is returned when value is not found.</returns>
        public bool GetBoolean(string variableName, bool defaultValue)
        {
            bool? value = GetBooleanOrNull(variableName);
            return value ?? defaultValue;
        }

        public bool? GetBooleanOrNull(string variableName)
        {
            long? retNumber = null;
            string retString = null;

            // The numeric table is checked first, and any non-zero number is true: 2 gives true, 0
            // gives false.
            if ((retNumber = GetNumberOrNull(variableName)) != null) // when declared explicitly as <NumericVariable Name='XXX' Value="1" /> or Value="2"
            {
                return retNumber != 0;
            }
            else if ((retString = GetStringOrNull(variableName)) != null) // when declared generically as <Variable Name="XXX" bal:Overridable="yes" />
            {
                // A string value is treated as an engine condition expression, and its evaluation
                // decides the result.
                return Engine.EvaluateCondition(retString);
            }

            // VariableNotFound
            return null;
        }

        public string[] GetStringArrayOrNull(string variableName, char separator = ';')
        {
            // Null when unset. String.Split keeps empty entries, so "a;;b" gives three elements
            // with an empty one in the middle.
            return GetStringOrNull(variableName)?.Split(separator);
        }

        public string[] GetStringArrayOrEmpty(string variableName, char separator = ';')
        {
            // Turns an unset variable into a zero-length array, so callers can iterate without a
            // null check.
            return GetStringArrayOrNull(variableName, separator) ?? new string[] { };
        }

        public List<string> GetStringIndexedList(string variableName)
        {
            // Adds the bare variable first if it exists, then name_0, name_1 and so on, stopping
            // at the first missing index. With X, X_0 and X_2 set, the result is [X value, X_0
            // value] and X_2 is never reached. A missing bare variable does not stop the scan.
            List<string> values = new List<string>();
            if (Engine.StringVariables.Contains(variableName))
            {
                values.Add(Engine.StringVariables[variableName]);
            }
            int index = 0;
            string name;
            while ((name = variableName + '_' + (index++).ToString()) != null)
            {
                if (!Engine.StringVariables.Contains(name))
                {
                    break;
                }
                values.Add(Engine.StringVariables[name]);
            }
            return values;
        }

        public Dictionary<string, string> GetStringIndexedDictionary(string variableName)
        {
            // Same scan as GetStringIndexedList, stopping at the first missing index, but keyed by
            // full variable name; for example, "X_0" maps to its value.
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (Engine.StringVariables.Contains(variableName))
            {
                values[variableName] = Engine.StringVariables[variableName];
            }
            int index = 0;
            string name;
            while (Engine.StringVariables.Contains(name = variableName + '_' + (index).ToString()))
            {
                values[name] = Engine.StringVariables[name];
                index++;
            }
            return values;
        }

        public T? GetEnumOrNull<T>(string variableName) where T : struct
        {
            T? value = null;

            var valueString = GetStringOrNull(variableName);
            if (!String.IsNullOrWhiteSpace(valueString))
            {
                // Parsing ignores case and also accepts numeric text. An unknown name throws from
                // Enum.Parse, since nothing here catches it. Blank or unset gives null.
                value = (T)Enum.Parse(typeof(T), valueString, true);
            }

            return value;
        }
        #endregion



        //
        //  Setters
        //
        #region Setters

        public void SetString(string variableName, string value)
        {
            if (!string.IsNullOrEmpty(variableName))
            {
                // Each setter silently ignores a null or empty name; the value itself is stored
                // without checks.
                Engine.StringVariables[variableName] = value;
            }
        }

        public void SetVersion(string variableName, Version value)
        {
            if (!string.IsNullOrEmpty(variableName))
            {
                Engine.VersionVariables[variableName] = value;
            }
        }

        public void SetNumber(string variableName, long value)
        {
            if (!string.IsNullOrEmpty(variableName))
            {
                Engine.NumericVariables[variableName] = value;
            }
        }

        public void SetBoolean(string variableName, bool value)
        {
            // Booleans are stored as the numbers 1 and 0, which GetBooleanOrNull reads back on its
            // numeric branch before it looks at strings.
            SetNumber(variableName, value ? 1 : 0);
        }
        #endregion

        #endregion


        #region Variable reference getters/setters (private impl. details)

        /// <summary>
        /// The reserved variable stores only the name of the real variable. A missing pointer is
        /// logged with the reserved variable's name.
        /// </summary>
        private string GetStringOrNull_Reserved(string reservedVariableName)
        {
            string referenceToCustomisableName = GetStringOrNull(reservedVariableName);
            if (referenceToCustomisableName != null)
            {
                return GetStringOrNull(referenceToCustomisableName);
            }
            Log.WriteException("The Reserved variable was not found: '{0}'", reservedVariableName);
            return null;
        }
        private string GetFormattedStringOrNull_Reserved(string reservedVariableName)
        {
            // Two-step lookup: read the name stored in the reserved variable, then expand that
            // variable. A missing reserved variable is logged and gives null; a missing target
            // gives null from GetFormattedStringOrNull without a log entry.
            string referenceToCustomisableName = GetStringOrNull(reservedVariableName);
            if (referenceToCustomisableName != null)
            {
                return GetFormattedStringOrNull(referenceToCustomisableName);
            }
            Log.WriteException("The Reserved variable was not found: '{0}'", reservedVariableName);
            return null;
        }

        private void SetString_Reserved(string reservedVariableName, string value)
        {
            // Writes to the variable named by the reserved one. If there is no reserved variable,
            // nothing is stored and the miss is only logged.
            string referenceToCustomisableName = GetStringOrNull(reservedVariableName);
            if (referenceToCustomisableName != null)
            {
                SetString(referenceToCustomisableName, value);
                return;
            }
            Log.WriteException("The Reserved variable was not found: '{0}'", reservedVariableName);
        }



        private void AssignEnumValuesToVariables()
        {
            // Four enum types are written out; adding a type here exposes its members to the
            // engine under TypeName_Member names.
            AssignEnumValuesToVariables<SDPAction>();
            AssignEnumValuesToVariables<Display>();
            AssignEnumValuesToVariables<Restart>();
            AssignEnumValuesToVariables<ResumeType>();
        }
        private void AssignEnumValuesToVariables<T>()
        {
            var enumType = typeof(T);
            foreach (T value in Enum.GetValues(enumType))
            {
                // The name part is the member's ToString text and the value is its underlying
                // integer converted to long.
                SetNumber(string.Format("{0}_{1}", enumType.Name, value), Convert.ToInt64(value));
            }
        }

        #endregion

        public void ExtractFile(string packedFile, string destinationFile)
        {
            // Opens the bundle executable as a cabinet. A new CabInfo is created on each call, and
            // unpack errors reach the caller because nothing catches them.
            CabInfo cab = new CabInfo(ExecutableLocation);
            cab.UnpackFile(packedFile, destinationFile);
        }

        #region Variable knowledge-helpers

        public string[] GetFeatureTreeInfo(string packageId, string featureId = null)
        {
            // Builds names such as CommonUI_FeatureTree_Drv for package "Drv", or
            // CommonUI_FeatureTree_Drv_F1 when feature "F1" is given. The value is split on ';',
            // and an unset variable gives null.
            var variableName = VariableNames.CommonUI_FeatureTree + "_" + packageId;
            if (!String.IsNullOrWhiteSpace(featureId))
            {
                variableName += "_" + featureId;
            }

            return GetStringArrayOrNull(variableName);
        } 
        #endregion
    }
}

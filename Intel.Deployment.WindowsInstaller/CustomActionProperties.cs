/*
 * Extension methods on the installer session that read properties, classify the running sequence
 * and action, and pass data and messages between install phases. Immediate actions read properties
 * directly, while deferred, commit and rollback actions see only what AppendCustomActionData
 * packed into the custom action data. GetExecutionContext and GetDatabasePath cache their first
 * result in static fields, so later calls in the same process return that value whatever session
 * is passed. Reboot needs and messages reach later phases or the bootstrapper through a
 * temp-folder indicator file or through two-field message records that the IsSDF methods decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;



namespace Intel.Deployment.WindowsInstaller
{
    #region Properties

    /// <summary>
    /// Strong Message Indicators - using opaque strings for this 
    /// is prone to potential misuse and problems if a change is made.
    /// </summary>
    public static class CustomActionProperties
    {
        // DO NOT CHANGE THESE PROPERTY NAMES.  THEY MAY BE REFERENCED BY ANY NUMBER OF PACKAGE PROPERTY FILES AND CUSTOM ACTION DLLs.
        public const string DriverSourcePropertyName = "SDP_DRIVERSOURCE";
        public const string CatalogSourcePropertyName = "SDP_DRIVERSIG";
        public const string DriverInstallationSuppressionPropertyName = "SDP_SUPPRESSDRIVERINSTALLATION";

        public static string GetProductCode(this Session session)
        {
            // The property is parsed and rewritten in the braced "B" format and upper-cased, so
            // the same product always yields the same spelling for the path helpers below.
            return _Guid.Parse(session.GetProperty("ProductCode")).ToString("B").ToUpperInvariant();
        }

        public static string[] GetProductsBeingUpgraded(this Session session)
        {
            // Splits the semicolon-separated list, drops blank entries and trims the rest, so
            // "{A}; ;{B}" gives two codes. If the property is null, the result is an empty array.
            // In deferred phases this works only because AppendCustomActionData copied the
            // property into the custom action data.
            return session.GetProperty("WIX_UPGRADE_DETECTED")?
                .Split(';')?
                .Where(productCode => !_String.IsBlank(productCode))?
                .Select(productCode => productCode.Trim())?
                .ToArray() ?? new string[] { };
        }

        public static bool EvaluateConditionSafe(this Session session, string condition, bool defaultValue)
        {
            try
            {
                // A null condition returns the default without asking the installer, and any
                // exception from evaluation is swallowed so that the default is returned.
                return condition == null ? defaultValue : session.EvaluateCondition(condition, defaultValue);
            }
            catch { }

            return defaultValue;
        }

        public static string GetTemporaryStoragePath(this Session session)
        {
            // Gives the system temp folder plus a subfolder named after the braced product code,
            // so each product gets its own folder.
            return Path.Combine(Path.GetTempPath(), session.GetProductCode());
        }
        
        public static string GetIndicatorFilePath(this Session session, string indicatorFileSuffix)
        {
            // For suffix "rebootrequired" this gives a file such as {PRODUCTCODE}.rebootrequired
            // in the temp folder, which every process running the same product resolves to the
            // same path.
            return Path.Combine(Path.GetTempPath(), session.GetProductCode() + "." + indicatorFileSuffix);
        }

        /// <summary>
        /// Caches the resolved database path for the life of the process and is never reset.
        /// </summary>
        private static string _DatabasePath;

        public static string GetDatabasePath(this Session session)
        {
            // The lookup runs only while nothing is cached. A failed lookup throws before caching,
            // so the next call tries again.
            if (_String.IsBlank(_DatabasePath))
            {
                string databasePath = session.GetProperty("DATABASE");
                // The DATABASE property is tried first, then OriginalDatabase, if the path is
                // blank or the file is missing.
                if (_String.IsBlank(databasePath) || !File.Exists(databasePath))
                {
                    databasePath = session.GetProperty("OriginalDatabase");
                }

                if (_String.IsBlank(databasePath) || !File.Exists(databasePath))
                {
                    ExecutionContext sequenceContext = session.GetExecutionContext().GetSequence();
                    // session.Database is read only in immediate sequence, as the last fallback.
                    if (sequenceContext == ExecutionContext.Immediate)
                    {
                        databasePath = session.Database.FilePath;
                    }
                }

                if (File.Exists(databasePath))
                {
                    Log.WriteLine("Database found at: " + databasePath);
                }
                else
                {
                    throw new FileNotFoundException("Database file cannot be found.");
                }

                _DatabasePath = databasePath;
            }

            return _DatabasePath;
        }

        public static string GetDatabaseDirectory(this Session session)
        {
            // Returns the folder that holds the database file, so it throws the same way
            // GetDatabasePath does.
            return Directory.GetParent(session.GetDatabasePath()).FullName;
        }

        public static string GetProperty(this Session session, string key)
        {
            MsiProperties.CheckAvailability(session, "Session");

            ExecutionContext sequenceContext = session.GetExecutionContext().GetSequence();

            if (sequenceContext == ExecutionContext.Immediate)
            {
                // In immediate sequence the value is passed through Format, so bracketed property
                // references inside it are expanded.
                return session.Format(session[key]);
            }

            // ProductCode and UserSID are the only keys read straight from the session in deferred
            // sequence. Commit and rollback never take this branch.
            if (sequenceContext == ExecutionContext.Deferred && (key.Equals("ProductCode") || key.Equals("UserSID")))
            {
                return session[key];
            }

            // Every other case looks only in the custom action data and returns null when the key
            // or the data is missing.
            return session.CustomActionData?.ContainsKey(key) ?? false ? session.CustomActionData[key] : null;
        }

        /// <summary>
        /// Caches the combined sequence and action flags for the process. It is recomputed only
        /// while it still equals Unknown.
        /// </summary>
        private static ExecutionContext _ExecutionContext;

        public static ExecutionContext GetExecutionContext(this Session session)
        {
            MsiProperties.CheckAvailability(session, "Session");

            if (session != null && _ExecutionContext == ExecutionContext.Unknown)
            {
                ExecutionContext sequenceContext = ExecutionContext.Unknown;
                ExecutionContext actionContext = ExecutionContext.Unknown;

                // The mode checks run in this order, and the first one that matches decides the
                // sequence. A session with none of these modes is treated as immediate.
                if (session.GetMode(InstallRunMode.Scheduled))
                {
                    sequenceContext = ExecutionContext.Deferred;
                }
                else if (session.GetMode(InstallRunMode.Commit))
                {
                    sequenceContext = ExecutionContext.Commit;
                }
                else if (session.GetMode(InstallRunMode.Rollback))
                {
                    sequenceContext = ExecutionContext.Rollback;
                }
                else
                {
                    sequenceContext = ExecutionContext.Immediate;
                }

                if (sequenceContext == ExecutionContext.Immediate)
                {
                    // The conditions are tested in order and the first true one wins. An
                    // upgrade-driven removal (REMOVE with UPGRADINGPRODUCTCODE) is checked before
                    // a plain REMOVE="ALL", so it is reported as UpgradeUninstall, not Uninstall.
                    // If no condition matches, the action stays Unknown.
                    if (session.EvaluateCondition("NOT Installed"))
                    {
                        actionContext = ExecutionContext.Install;
                        if (session.EvaluateCondition("PRODUCT_IS_UPGRADE"))
                        {
                            // A first-time install that is also an upgrade carries both the
                            // Install and Upgrade flags.
                            actionContext |= ExecutionContext.Upgrade;
                        }
                    }
                    else if (session.EvaluateCondition("REMOVE AND UPGRADINGPRODUCTCODE"))
                    {
                        actionContext = ExecutionContext.UpgradeUninstall;
                    }
                    else if (session.EvaluateCondition("REMOVE~=\"ALL\""))
                    {
                        actionContext = ExecutionContext.Uninstall;
                    }
                    else if (session.EvaluateCondition("Installed AND NOT REINSTALL AND NOT REMOVE~=\"ALL\""))
                    {
                        actionContext = ExecutionContext.Modify;
                    }
                    else if (session.EvaluateCondition("REINSTALL~=\"ALL\""))
                    {
                        actionContext = ExecutionContext.Repair;
                    }
                }
                else
                {
                    const string ExecutionContextActionKey = "ExecutionContextAction";

                    if (session.CustomActionData?.ContainsKey(ExecutionContextActionKey) ?? false)
                    {
                        // Outside immediate sequence, the action comes from the
                        // ExecutionContextAction entry that AppendCustomActionData wrote. It is
                        // parsed case-insensitively, and a bad value is logged and leaves the
                        // action Unknown.
                        if (!_Enum.TryParse<ExecutionContext>(session.CustomActionData[ExecutionContextActionKey], true, out actionContext))
                        {
                            Log.WriteException("Cannot retrieve execution context action.");
                        }
                    }
                }

                // The sequence and action flags are OR-ed into one value. GetSequence and
                // GetAction below mask them apart again.
                _ExecutionContext = sequenceContext | actionContext;
            }

            return _ExecutionContext;
        }

        public static ExecutionContext GetSequence(this ExecutionContext context)
        {
            // Keeps only the sequence and elevation bits, so callers compare this value against
            // Immediate, Deferred and so on.
            return context & (ExecutionContext.Sequence | ExecutionContext.Elevation);
        }

        public static ExecutionContext GetAction(this ExecutionContext context)
        {
            // Keeps only the action and upgrade-state bits. Its string form is what is stored
            // under ExecutionContextAction.
            return context & (ExecutionContext.Action | ExecutionContext.UpgradeState);
        }

        public static bool IsNDAFeatureSetAvailable(this Session session)
        {
            // Returns false when FEATURESET is not "NDA" (compared case-insensitively) or when
            // evaluation fails.
            return session.EvaluateConditionSafe("FEATURESET~=\"NDA\"", false);
        }

        public static void AppendCustomActionData
        (
            this Session session
            ,   string customActionName
            ,   IEnumerable<DriverRow> driverRows
            ,   IEnumerable<KeyValuePair<string, string>> additionalData = null
        )
        {
            // Collects, in this order, distinct driver entries, entries for distinct setup files,
            // registry tracking keys, and then any caller data. The list is handed to the overload
            // below, which stores it under customActionName.
            List<KeyValuePair<string, string>> trackingData = new List<KeyValuePair<string, string>>();

            if (driverRows != null)
            {
                // Driver tracking data
                trackingData.AddRange
                (
                    driverRows
                        .Distinct()
                        .Select(row => row.GetCustomActionDataEntry())
                );

                // Driver setup file tracking data
                trackingData.AddRange
                (
                    driverRows
                        .Select(driverRow => driverRow.SetupFile)
                        .Distinct()
                        .Select(row => row.GetCustomActionDataEntry())
                );
            }

            // Tracking key data
            trackingData.AddRange
            (
                RegistryTable
                    .GetTable(session)
                    .TrackingKeys
                    .Select(row => row.GetCustomActionDataEntry())
            );

            // Other data
            if (additionalData != null)
            {
                trackingData.AddRange(additionalData);
            }

            // The registry tracking keys are always added, even when driverRows and additionalData
            // are both null.
            session.AppendCustomActionData(customActionName, trackingData);
        }

        public static void AppendCustomActionData(this Session session, string customActionName, IEnumerable<KeyValuePair<string, string>> additionalData = null)
        {
            // Only an immediate action may call this, because deferred actions cannot set
            // properties. Any other sequence throws NotImplementedException.
            if (session.GetExecutionContext().GetSequence() == ExecutionContext.Immediate)
            {
                if (_String.IsBlank(customActionName))
                {
                    throw new ArgumentException("A valid custom action name must be provided.", "customActionName");
                }

                // Starts from the data already stored in the property named after the deferred
                // action, so repeated calls add to it instead of replacing it.
                CustomActionData customActionData = new CustomActionData(session[customActionName]);
                // These four entries are what GetProperty, GetProductsBeingUpgraded and
                // GetExecutionContext need to work later in deferred, commit and rollback actions.
                customActionData["ProductCode"] = session.GetProductCode();
                customActionData["WIX_UPGRADE_DETECTED"] = session.GetProperty("WIX_UPGRADE_DETECTED");
                customActionData["ExecutionContextAction"] = session.GetExecutionContext().GetAction().ToString();
                customActionData["WINDOWHANDLE"] = session.GetProperty("WINDOWHANDLE");

                if (additionalData != null)
                {
                    customActionData.AddRange(additionalData);
                }

                // Writes the serialized data back to the property, which the installer hands to
                // the named deferred action as its custom action data.
                session[customActionName] = customActionData.ToString();
            }
            else
            {
                throw new NotImplementedException("This method may only be called from an Immediate custom action.");
            }
        }

        private const string RebootRequiredIndicatorFileSuffix = "rebootrequired";

        public static void IndicateRebootRequired(this Session session)
        {
            ExecutionContext sequenceContext = session.GetExecutionContext().GetSequence();

            // Each sequence signals the reboot in a different way, because only an immediate
            // action can set the session mode. A commit action does nothing here.
            if (sequenceContext == ExecutionContext.Immediate)
            {
                Log.WriteLine("Setting session mode: RebootAtEnd");

                // Tell MSI about upcoming reboot.
                session.SetMode(InstallRunMode.RebootAtEnd, true);
            }

            else if (sequenceContext == ExecutionContext.Deferred)
            {
                // Deferred actions leave a temp-folder file named after the product code, which a
                // later immediate action can find with IsRebootRequired.
                string rebootIndicatorFilePath = session.GetIndicatorFilePath(RebootRequiredIndicatorFileSuffix);

                Log.WriteLine("Creating reboot required indicator: " + rebootIndicatorFilePath);

                // Create the indicator file.
                File.Create(rebootIndicatorFilePath).Dispose();
            }

            else if (sequenceContext == ExecutionContext.Rollback)
            {
                Log.WriteLine("Indicating to the bootstrapper application that a reboot is required.");
                // During rollback, 3010, the standard Windows code for success with a reboot
                // required, is sent to the bootstrapper as an informational message.
                session.PassInfoMessageToBootstrapper(3010);
            }
        }

        public static bool IsRebootRequired(this Session session)
        {
            // Checks only whether the indicator file exists, so a file left behind by an earlier
            // run still counts.
            return File.Exists(session.GetIndicatorFilePath(RebootRequiredIndicatorFileSuffix));
        }

        public static void ClearRebootRequiredIndicator(this Session session)
        {
            // Deletes the indicator if present. A missing file is only logged and is not an error.
            string rebootIndicatorFilePath = session.GetIndicatorFilePath(RebootRequiredIndicatorFileSuffix);

            if (File.Exists(rebootIndicatorFilePath))
            {
                Log.WriteLine("Clearing reboot required indicator: " + rebootIndicatorFilePath);
                File.Delete(rebootIndicatorFilePath);
            }
            else
            {
                Log.WriteLine("Reboot required indicator does not exist: " + rebootIndicatorFilePath);
            }
        }

        private const string CustomActionInfoIndicator = "SDP_CustomActionInfo";

        public static void PassInfoMessageToBootstrapper(this Session session, int value)
        {
            Log.WriteLine("Passing informational message: " + value.ToString());

            // The record's first field holds the marker and its second the value.
            // IsSDFCustomActionInfo expects exactly this two-field layout.
            using (Record message = new Record(CustomActionInfoIndicator, value))
            {
                // The info marker is sent as a Warning message, which keeps it apart from the
                // Error messages used for error markers.
                session.Message(InstallMessage.Warning, message);
            }
        }

        public static void PassInfoMessageToBootstrapper(this Session session, string value)
        {
            Log.WriteLine("Passing informational message: " + value);

            using (Record message = new Record(CustomActionInfoIndicator, value))
            {
                session.Message(InstallMessage.Warning, message);
            }
        }

        private const string CustomActionErrorIndicator = "SDP_CustomActionError";

        public static void PassErrorMessageToBootstrapper(this Session session, int value)
        {
            Log.WriteLine("Passing error message: " + value.ToString());

            using (Record message = new Record(CustomActionErrorIndicator, value))
            {
                session.Message(InstallMessage.Error, message);
            }
        }

        public static void PassErrorMessageToBootstrapper(this Session session, string value)
        {
            Log.WriteLine("Passing error message: " + value);

            using (Record message = new Record(CustomActionErrorIndicator, value))
            {
                // String errors use the same marker as numeric ones, but IsSDFCustomActionError
                // accepts only entries whose second field parses as an integer.
                session.Message(InstallMessage.Error, message);
            }
        }

        public static bool IsSDFCustomActionError(IList<string> data, out int error)
        {
            error = 0;
            // Returns true only for exactly two entries, the error marker first and an integer
            // second. In every other case the error is 0.
            return data != null && data.Count == 2 && data[0] == CustomActionErrorIndicator && Int32.TryParse(data[1], out error);
        }

        public static bool IsSDFCustomActionInfo(IList<string> data, out int value)
        {
            value = 0;
            // Returns true for an info entry whose second field parses as an integer. A
            // non-numeric info value returns false with value 0.
            return data != null && data.Count == 2 && data[0] == CustomActionInfoIndicator && Int32.TryParse(data[1], out value);
        }

        public static bool IsSDFCustomActionInfo(IList<string> data, out string value)
        {
            value = null;
            // Any info entry is accepted here whatever its text. The result is false only when the
            // shape or marker does not match or the second entry is null.
            if (data != null && data.Count == 2 && data[0] == CustomActionInfoIndicator)
            {
                value = data[1];
            }
            return value != null;
        }
    }

    #endregion
}

/*
 * Reads, from the engine's string variables, the values stored under ReservedVarName_InstallFolder
 * and ReservedVarName_DefaultInstallFolder, caching each once found.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper {
    public static class VariableNames
    {
        private static Engine Engine
        {
            get { return BA.Current.Engine; }
        }
        
        private static string _InstallFolder;
        public static string InstallFolder
        {
            get { return _InstallFolder ?? (_InstallFolder = GetVariableNameOrNull("ReservedVarName_InstallFolder")); }
        }

        private static string _DefaultInstallFolder;
        public static string DefaultInstallFolder
        {
            get { return _DefaultInstallFolder ?? (_DefaultInstallFolder = GetVariableNameOrNull("ReservedVarName_DefaultInstallFolder")); }
        }

        /// <summary>
        /// Returns null when the name is blank, no engine is available, or the variable is
        /// undefined; a null result is not cached, so the next property read looks it up again.
        /// </summary>
        private static string GetVariableNameOrNull(string reservedVarName)
        {

            if (!string.IsNullOrWhiteSpace(reservedVarName) && Engine != null && Engine.StringVariables.Contains(reservedVarName))
            {
                return Engine.StringVariables[reservedVarName];
            }
            return null;
        }
    }
}

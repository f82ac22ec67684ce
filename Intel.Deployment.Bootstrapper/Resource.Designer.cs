namespace Intel.Deployment.Bootstrapper
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The strings of Resource.resx, looked up in the culture set here or the UI culture.
    /// </summary>
    internal class Resource
    {
        private static ResourceManager _ResourceManager;

        internal static ResourceManager ResourceManager =>
            _ResourceManager ?? (_ResourceManager = new ResourceManager("Intel.Deployment.Bootstrapper.Resource", typeof(Resource).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string AboutView_CustomSetupVersion => ResourceManager.GetString("AboutView_CustomSetupVersion", Culture);

        internal static string AboutView_InstalledVersion => ResourceManager.GetString("AboutView_InstalledVersion", Culture);

        internal static string AboutView_NotInstalled => ResourceManager.GetString("AboutView_NotInstalled", Culture);

        internal static string AboutView_PackageVersion => ResourceManager.GetString("AboutView_PackageVersion", Culture);

        internal static string Button_Install => ResourceManager.GetString("Button_Install", Culture);

        internal static string Button_Modify => ResourceManager.GetString("Button_Modify", Culture);

        internal static string Button_Next => ResourceManager.GetString("Button_Next", Culture);

        internal static string Button_Repair => ResourceManager.GetString("Button_Repair", Culture);

        internal static string Button_Uninstall => ResourceManager.GetString("Button_Uninstall", Culture);

        internal static string ErrorMessage_Unknown => ResourceManager.GetString("ErrorMessage_Unknown", Culture);

        internal static string FinishView_Message_Extract => ResourceManager.GetString("FinishView_Message_Extract", Culture);

        internal static string FinishView_Message_Product_Install => ResourceManager.GetString("FinishView_Message_Product_Install", Culture);

        internal static string FinishView_Message_Product_Modify => ResourceManager.GetString("FinishView_Message_Product_Modify", Culture);

        internal static string FinishView_Message_Product_Repair => ResourceManager.GetString("FinishView_Message_Product_Repair", Culture);

        internal static string FinishView_Message_Product_Uninstall => ResourceManager.GetString("FinishView_Message_Product_Uninstall", Culture);

        internal static string GenericString_Format_Space_Separated => ResourceManager.GetString("GenericString_Format_Space_Separated", Culture);

        internal static string GenericString_Name_Value => ResourceManager.GetString("GenericString_Name_Value", Culture);

        internal static string IntroView_InstallMessage => ResourceManager.GetString("IntroView_InstallMessage", Culture);

        internal static string IntroView_ModifyMessage => ResourceManager.GetString("IntroView_ModifyMessage", Culture);

        internal static string IntroView_RepairMessage => ResourceManager.GetString("IntroView_RepairMessage", Culture);

        internal static string IntroView_UninstallMessage => ResourceManager.GetString("IntroView_UninstallMessage", Culture);

        internal static string IntroView_UpdateMessage => ResourceManager.GetString("IntroView_UpdateMessage", Culture);

        internal static string SetupFrameworkName => ResourceManager.GetString("SetupFrameworkName", Culture);
    }
}

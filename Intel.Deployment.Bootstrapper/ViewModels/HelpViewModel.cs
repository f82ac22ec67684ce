/*
 * Builds the command-line help table. Switch identifiers come from the bundle's indexed list
 * "CommonUI_HelpView_Switch", and each identifier is turned into a display name and a description
 * through prefixed resource keys. The table is loaded once in the constructor, outside design
 * mode.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class HelpViewModel : BaseViewModel
    {
        public static readonly DependencyProperty SwitchesProperty = DO.DependencyPropertyRegister<HelpViewModel, Dictionary<string, string>>("Switches", null,
            o => o.OnSwitchesChanged);

        private const string SwitchNamePrefix = "SwitchName_";
        private const string SwitchTextPrefix = "SwitchText_";

        public HelpViewModel()
        {
            if (!IsInDesignMode)
            {
                Switches = GetSwitches();
            }
        }

        public Dictionary<string, string> Switches
        {
            get { return this.GetValueThreadSafe(SwitchesProperty); }
            set { this.SetValueThreadSafe(SwitchesProperty, value); }
        }

        protected virtual void OnSwitchesChanged(Dictionary<string, string> switches)
        {
        }

        protected Dictionary<string, string> GetSwitches()
        {
            Dictionary<string, string> switches = new Dictionary<string, string>();


            IList<string> helpList = Bundle.GetStringIndexedList("CommonUI_HelpView_Switch");
            foreach (string name in helpList)
            {
                string nameKey = SwitchNamePrefix + name;
                string textKey = SwitchTextPrefix + name;
                string commandName = ResourceStrings.GetString(nameKey);
                string commandText = ResourceStrings.GetString(textKey);
                // A switch that is missing either string is skipped. Example: the identifier
                // "Silent" reads SwitchName_Silent and SwitchText_Silent.
                if (commandName != null && commandText != null)
                {
                    // Dictionary.Add throws ArgumentException if two identifiers resolve to the
                    // same display name.
                    switches.Add(commandName, commandText);
                }
            }

            return switches;
        }
    }
}

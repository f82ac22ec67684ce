using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// What this run was asked to do: Burn's command (action, display, restart, resume) and the
    /// setup's own switches after it, published to the bundle as the SDPAction, SDPDisplay,
    /// SDPRestart and SDPResume variables so that its conditions can read them.
    /// </summary>
    /// <remarks>
    /// The switches, each after '/' or '-' and in any case (the help page lists them from the
    /// SwitchName_ and SwitchText_ resources): extract, extractinf and extractmup with a folder,
    /// noinstall, about, help (or ?), forcedowngrade, mup, and culture with a culture name.
    /// </remarks>
    public class CommandSettings
    {
        private BundleInfo Bundle;
        private SDPAction _Action;

        public static CommandSettings Current { get; private set; }

        public SDPAction Action
        {
            get { return _Action; }
            set
            {
                _Action = value;
                Bundle?.SetNumber(BundleInfo.VariableNames.Action, (long)value);
            }
        }
        public Display Display { get; private set; }
        public Restart Restart { get; private set; }
        public string ExtractPath { get; private set; }
        public bool ForceDowngrade { get; private set; }
        /// <summary>Exit codes are limited to those an update package accepts.</summary>
        public bool MupBehavior { get; private set; }
        public CultureInfo Culture { get; private set; } = CultureInfo.CurrentUICulture;

        public void Initialize(BA ba)
        {
            Current = this;
            Display = ba.Command.Display;
            Restart = ba.Command.Restart;
            _Action = ba.Command.Action.ToSDPAction();
            ReadSwitches(ba.Command.GetCommandLineArgs());

            Bundle = ba.Bundle;
            Action = _Action;
            ba.Bundle.SetNumber(BundleInfo.VariableNames.Display, (long)Display);
            ba.Bundle.SetNumber(BundleInfo.VariableNames.Restart, (long)Restart);
            ba.Bundle.SetNumber(BundleInfo.VariableNames.Resume, (long)ba.Command.Resume);
        }

        /// <summary>Applies the setup's switches; an unknown argument is logged and left alone.</summary>
        internal void ReadSwitches(IList<string> args)
        {
            for (int i = 0; i < args.Count; i++)
            {
                string arg = args[i];
                string name = arg.TrimStart('/', '-').ToLowerInvariant();
                string value = i + 1 < args.Count ? args[i + 1] : null;
                if (arg.Length == name.Length)
                {
                    Log.WriteLine("Ignoring command line argument: '{0}'", arg);
                    continue;
                }
                switch (name)
                {
                    case "extract":
                    case "extractinf":
                    case "extractmup":
                        if (String.IsNullOrWhiteSpace(value))
                        {
                            throw new ArgumentException("The switch needs a destination folder: " + arg);
                        }
                        _Action = name == "extract" ? SDPAction.Extract : name == "extractinf" ? SDPAction.ExtractInf : SDPAction.ExtractMup;
                        ExtractPath = System.IO.Path.GetFullPath(value);
                        i++;
                        break;
                    case "noinstall":
                        _Action = SDPAction.NoInstall;
                        break;
                    case "about":
                        _Action = SDPAction.About;
                        break;
                    case "help":
                    case "?":
                        _Action = SDPAction.Help;
                        break;
                    case "forcedowngrade":
                        ForceDowngrade = true;
                        break;
                    case "mup":
                        MupBehavior = true;
                        break;
                    case "culture":
                        Culture = CultureInfo.GetCultureInfo(value ?? String.Empty);
                        i++;
                        break;
                    default:
                        Log.WriteLine("Ignoring command line argument: '{0}'", arg);
                        break;
                }
            }
        }
    }
}

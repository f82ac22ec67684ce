/*
 * Represents a row of the MSI Component table and ties it to the running installation. The owning
 * directory is resolved from the Directory_ key through the directory table, and the component's
 * live state comes from the session. Outside a session the three request predicates return false
 * and setting a request state does nothing. The predicates compare the current and requested
 * states to tell install, uninstall and repair apart. SetRequestStateRecursively applies one
 * request state to every component in this component's directory subtree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Deployment.WindowsInstaller;

namespace Intel.Deployment.WindowsInstaller
{
    [MsiDatabaseRow("Component")]
    public class ComponentRow : MsiDatabaseRow<ComponentRow>
    {
        DirectoryRow _Directory;
        ComponentInfo _ComponentInfo;
        [DataMember] public Guid ComponentId { get; set; }
        [MsiDatabaseColumn("Condition")] public String Condition { get; set; }
        [DataMember][MsiDatabaseColumn("Directory_")] public String Directory_ { get; set; }
        [MsiDatabaseColumn("Attributes")] public String Attributes { get; set; }
        [MsiDatabaseColumn("KeyPath")] public String KeyPath { get; set; }

        public DirectoryRow Directory
        {
            get { return _Directory ?? (_Directory = DirectoryTable.GetTable(Context)[Directory_]); }
        }
        /// <summary>
        /// Looks up the installer's per-component state by this row's Id through the session.
        /// Without a session the result is null, and because only a non-null result is cached, the
        /// lookup is retried on each access.
        /// </summary>
        ComponentInfo ComponentInfo { get { return _ComponentInfo ?? (_ComponentInfo = Context.Session?.Components?[Id]); } }

        public Boolean IsInstallRequested
        {
            get
            {
                // An install is a request for Local on a component that is not Local now, for
                // example Absent to Local.
                return (ComponentInfo != null && ComponentInfo.CurrentState != InstallState.Local && ComponentInfo.RequestState == InstallState.Local);
            }
        }
        public Boolean IsUninstallRequested
        {
            get
            {
                return (ComponentInfo != null && ComponentInfo.CurrentState == InstallState.Local && (ComponentInfo.RequestState == InstallState.Absent || ComponentInfo.RequestState == InstallState.Removed));
            }
        }
        public Boolean IsRepairRequested
        {
            get
            {
                return (ComponentInfo != null && ComponentInfo.CurrentState == InstallState.Local && ComponentInfo.RequestState == InstallState.Local);
            }
        }

        public void SetRequestState(InstallState requestState)
        {
            if (ComponentInfo != null)
            {
                ComponentInfo.RequestState = requestState;
            }
        }
        public void SetRequestStateRecursively(InstallState requestState)
        {
            // First collects the components in this component's own directory, this one included,
            // then adds those placed in any directory below it.
            var childComponents = Table.Where(componentRow => componentRow.Directory == Directory).ToList();
            childComponents.AddRange(Table.Where(componentRow => Directory.DescendantDirectories.Contains(componentRow.Directory)));
            foreach (var childComponent in childComponents)
            {
                childComponent.SetRequestState(requestState);
            }
        }
    }
}

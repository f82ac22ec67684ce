using System;

namespace Intel.Deployment.WindowsInstaller
{
	/// <summary>
	/// Defines the WiX Package.Attributes required for ensuring global scoping of various
	/// actions performed by the Windows Installer.
	/// </summary>
	/// <remarks>
	/// Note that the high 32 bits are reserved for Intel's use, and the low 32 bits are
	/// reserved for Microsoft's use.
	/// </remarks>
	[Flags]
	public enum InstallActionBehavior : UInt64
	{
		/// <summary>Install Components</summary>
		Install					= 0,
		/// <summary>Don't Install Components</summary>
		None					= 0x00100000,
	}

	/// <summary>
	/// Defines the WiX Package.Attributes required for ensuring global scoping of various
	/// actions performed by the Windows Installer.
	/// </summary>
	/// <remarks>
	/// Note that the high 32 bits are reserved for Intel's use, and the low 32 bits are
	/// reserved for Microsoft's use.
	/// </remarks>
	[Flags]
	public enum UninstallActionBehavior : UInt64
	{
		/// <summary>Uninstall Components</summary>
		Uninstall					= 0,
		/// <summary>Don't Uninstall Components</summary>
		None						= 0x01000000,
	}

	/// <summary>
	/// Defines the WiX Package.Attributes required for ensuring global scoping of various
	/// actions performed by the Windows Installer.
	/// </summary>
	/// <remarks>
	/// Note that the high 32 bits are reserved for Intel's use, and the low 32 bits are
	/// reserved for Microsoft's use.
	/// </remarks>
	[Flags]
	public enum RepairActionBehavior : UInt64
	{
		/// <summary>Repair Components</summary>
		Install						= 0,
		/// <summary>Don't Repair Components</summary>
		None						= 0x0000001000000000,
	}

	/// <summary>
	/// Defines the WiX Package.Attributes required for ensuring global scoping of various
	/// actions performed by the Windows Installer.
	/// </summary>
	/// <remarks>
	/// Note that the high 32 bits are reserved for Intel's use, and the low 32 bits are
	/// reserved for Microsoft's use.
	/// </remarks>
	[Flags]
	public enum UpgradeInstallActionBehavior : UInt64
	{
		/// <summary>Install Components</summary>
		Install						= 0,
		/// <summary>Install New Components then Uninstall Old Components</summary>
		InstallThenUninstallOld		= 0x00000010000000,
		/// <summary>Uninstall Old Components then Install New Components</summary>
		UninstallOldThenInstall		= 0x00000020000000,
		/// <summary>Don't Install Components</summary>
		None						= 0x00000040000000,
	}

	/// <summary>
	/// Defines the WiX Package.Attributes required for ensuring global scoping of various
	/// actions performed by the Windows Installer.
	/// </summary>
	/// <remarks>
	/// Note that the high 32 bits are reserved for Intel's use, and the low 32 bits are
	/// reserved for Microsoft's use.
	/// </remarks>
	[Flags]
	public enum UpgradeUninstallActionBehavior : UInt64
	{
		/// <summary>Uninstall components</summary>
		Uninstall					= 0,
		/// <summary>Don't Uninstall Components</summary>
		None						= 0x00000100000000,
	}

	/// <summary>
	/// Defines the Package.Attributes required for ensuring global scoping of various
	/// actions performed by the Windows Installer.
	/// </summary>
	/// <remarks>
	/// Note that the high 32 bits are reserved for Intel's use, and the low 32 bits are
	/// reserved for Microsoft's use.
	/// </remarks>
	[Flags]
	public enum ReportingBehavior : UInt64
	{
		/// <summary>
		/// Report to both the UI and MSI log during install, repair, upgrade, or uninstall.
		/// </summary>
		ReportAll				= 0,
		/// <summary>
		/// Don't report the progress to the UI during install, repair, upgrade, or uninstall.
		/// </summary>
		NoReportingToUI			= 0x00000010000000000,
		/// <summary>
		/// Don't report the progress to the MSI log during install, repair, upgrade, or uninstall.
		/// </summary>
		NoReportingToLog		= 0x00000020000000000,
		/// <summary>
		/// Don't report the progress to either the UI or MSI log during install, repair,
		/// upgrade, or uninstall.
		/// </summary>
		NoReporting				= 0x00000030000000000,
	}

	/// <summary>
	/// The context the actions are being executed in
	/// </summary>
	/// <remarks>
	/// Note that the high 32 bits are reserved for Intel's use, and the low 32 bits are
	/// reserved for Microsoft's use.
	/// </remarks>
	public enum ExecutionContext : UInt64
	{
		/// <summary>Unknown context</summary>
		Unknown		= 0,
		/// <summary>Outside the execute sequence</summary>
		Immediate	= 0x0000000000000001,
		/// <summary>Inside the execute sequence</summary>
		Deferred	= 0x0000000000000002,
		/// <summary>Inside the rollback script</summary>
		Rollback	= 0x0000000000000004,
		/// <summary>Inside the commit script</summary>
		Commit		= 0x0000000000000008,
		/// <summary>Doing an Install</summary>
		Install		= 0x0000000000000010,
		/// <summary>Doing a Modify</summary>
		Modify		= 0x0000000000000020,
		/// <summary>Doing a Repair</summary>
		Repair		= 0x0000000000000040,
		/// <summary>Doing an Uninstall</summary>
		Uninstall	= 0x0000000000000080,
		/// <summary>Doing an Upgrade</summary>
		Upgrade					= 0x0000000000000100,
		/// <summary>Doing an Upgrade Install</summary>
		UpgradeInstall			= Upgrade | Install,
		/// <summary>Doing an Upgrade Uninstall</summary>
		UpgradeUninstall		= Upgrade | Uninstall,
		/// <summary>Mask of the sequence bits</summary>
		Sequence				= Immediate | Deferred | Rollback | Commit,
		/// <summary>Mask of the action bits</summary>
		Action					= Install | Modify | Repair | Uninstall,
		/// <summary>Mask of the upgrade state bits</summary>
		UpgradeState			= Upgrade,
		/// <summary>Mask of the elevation bits, clear of the others</summary>
		Elevation				= 0x0000000000000E00,
	}
}

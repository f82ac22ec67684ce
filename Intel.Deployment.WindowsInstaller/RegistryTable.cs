using System;
using System.Collections.Generic;

using Microsoft.Deployment.WindowsInstaller;

namespace Intel.Deployment.WindowsInstaller
{
	[MsiDatabaseTable("Registry")]
	public class RegistryTable : MsiDatabaseTable<RegistryRow>
	{
		/// <summary>
		/// Gets the Tracking Key for the installation.
		/// </summary>
		/// <remarks>
		/// This key is the parent for all keys containing tracking information.
		/// </remarks>
		public RegistryRow TrackingKey
		{
			get
			{
				// A missing row leaves the cache null, so the indexer lookup is repeated on each
				// access until a row is found.
				return _TrackingKey ?? (_TrackingKey = this[TrackingKeyId]);
			}
		}
		private RegistryRow _TrackingKey;

		/// <summary>
		/// Gets the Driver Tracking Key for the installation.
		/// </summary>
		/// <remarks>
		/// Falls back to the legacy IIF driver tracking key when the SDF driver tracking key
		/// is not present.
		/// </remarks>
		public RegistryRow DriverTrackingKey
		{
			get
			{
				// Uses the legacy IIF row only when the SDF row is absent. If neither exists the
				// cache stays null, so both lookups run again on every access.
				return _DriverTrackingKey ?? (_DriverTrackingKey = this[DriverTrackingKeyId] ?? this[LegacyIIFDriverTrackingKeyId]);
			}
		}
		private RegistryRow _DriverTrackingKey;

		/// <summary>
		/// Gets the v1 SDF original (and incorrect) driver tracking key.
		/// </summary>
		/// <seealso cref="LegacyIIFDriverTrackingKey"/>
		public static RegistryRow LegacySDFDriverTrackingKeyv1
		{
			get
			{
				return _LegacySDFDriverTrackingKeyv1 ?? (_LegacySDFDriverTrackingKeyv1 = GetLegacySDFDriverTrackingKeyv1());
			}
		}
		private static RegistryRow _LegacySDFDriverTrackingKeyv1;

		/// <summary>
		/// Gets the IIF package mistakenly converted to an SDF driver bundle's driver tracking key.
		/// </summary>
		/// <seealso cref="LegacySDFDriverTrackingKeyv1"/>
		public static RegistryRow LegacyIIFDriverTrackingKey
		{
			get
			{
				return _IIFDriverTrackingKey ?? (_IIFDriverTrackingKey = GetLegacyIIFDriverTrackingKey());
			}
		}
		private static RegistryRow _IIFDriverTrackingKey;

		/// <summary>
		/// Gets a list of all keys that contain tracking information used by the installation.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Tracking keys include  the <see cref="TrackingKey"/> and all sub-keys.
		/// </para>
		/// <para>
		/// Unlike other properties in this class, the collection is built and cached the first
		/// time this property is accessed and is not kept up-to-date as keys are added.
		/// The list consists of the <see cref="TrackingKey"/> and all other keys in the table
		/// that are located under that key.
		/// </para>
		/// </remarks>
		public List<RegistryRow> TrackingKeys
		{
			get
			{
				return _TrackingKeys ?? (_TrackingKeys = GetTrackingKeys());
			}
		}
		private List<RegistryRow> _TrackingKeys;
		/// <summary>
		/// These ids are Registry table row keys passed to the indexer. Renaming one makes its
		/// property return null or fall back.
		/// </summary>
		private const string TrackingKeyId = "regSDFTracking";
		private const string DriverTrackingKeyId = "regSDFTracking_Drivers";
		private const string LegacyIIFDriverTrackingKeyId = "regIIFTracking_Drivers";

		#region Read
		public static RegistryTable GetTable(Session session)
		{
			return GetTable<RegistryTable>(session);
		}

		public static RegistryTable GetTable(Database database)
		{
			return GetTable<RegistryTable>(database);
		}

		public static RegistryTable GetTable(MsiDatabaseQueryContext context)
		{
			return GetTable<RegistryTable>(context);
		}
		#endregion
		/// <summary>
		/// Runs once per table instance. Later rows are not picked up.
		/// </summary>
		private List<RegistryRow> GetTrackingKeys()
		{
			List<RegistryRow> keys = new List<RegistryRow>();
			// With no tracking key row the result is an empty list. That empty list is cached and
			// is not rebuilt later.
			if (TrackingKey != null)
			{
				foreach (RegistryRow row in Rows)
				{
					// Matches case-insensitively under the same root: the tracking key itself and the
					// keys beneath it, not a sibling whose path text merely begins with its text.
					if (row.Root == TrackingKey.Root &&
						(row.Key.Equals(TrackingKey.Key, StringComparison.OrdinalIgnoreCase) ||
						row.Key.StartsWith(TrackingKey.Key + "\\", StringComparison.OrdinalIgnoreCase)))
					{
						keys.Add(row);
					}
				}
			}
			return keys;
		}

		private static RegistryRow GetLegacySDFDriverTrackingKeyv1()
		{
			// Built in code rather than read from any table, and cached statically, so every
			// caller gets the same instance and a change to it is seen by all.
			return new RegistryRow()
			{
				Root = RegistryRoot.LocalMachine,
				Key = "Software\\Intel\\SDF\\Drivers"
			};
		}

		private static RegistryRow GetLegacyIIFDriverTrackingKey()
		{
			// Built in code and shared through the static cache, so every caller gets the same
			// instance.
			return new RegistryRow()
			{
				Root = RegistryRoot.LocalMachine,
				Key = "Software\\Intel\\IIF\\Drivers"
			};
		}
	}

	/// <summary>
	/// Provides functionality for querying and manipulating the _Validation table.
	/// </summary>
	[MsiDatabaseTable("_Validation", false)]
	public class ValidationTable : MsiDatabaseTable<ValidationRow>
	{
		#region Read
		public static ValidationTable GetTable(Session session)
		{
			return GetTable<ValidationTable>(session);
		}

		public static ValidationTable GetTable(Database database)
		{
			return GetTable<ValidationTable>(database);
		}

		public static ValidationTable GetTable(MsiDatabaseQueryContext context)
		{
			return GetTable<ValidationTable>(context);
		}
		#endregion
	}
}

/*
 * Reads a saved Home manifest and indexes one gateway's child devices by the single backend
 * controller ID each child's connection info names. While reading, it records issues for children
 * with several controller IDs and for duplicated controller IDs, which are marked ambiguous. After
 * all children are read, it records issues where a GUID serial number differs from the controller
 * ID. Later, CheckLiveDevice compares a saved model with the live one and reports each differing
 * controller/model pair once. The snapshot methods leave out ambiguous IDs and return copies, so
 * callers cannot change the audit's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VELLERA
{
	/// <summary>
	/// Read-only audit of persisted child UUIDs. It never touches live identifiers.
	/// </summary>
	internal sealed class SavedChildIdentityAudit
	{
		internal sealed class Child
		{
			public string HostId, ControllerId, Make, Model, SerialNumber;
			/// <summary>
			/// ConfigurationNeeded stays -1 when the saved value is missing or not an integer.
			/// </summary>
			public int ConfigurationNeeded = -1, UserAttributeCount;
			public string[] UserAttributeIds = new string[0];
			public string RoomId, DriverDeviceType, DriverUxCategory;
			public Attribute[] UserAttributes = new Attribute[0];
			public string[] ReviewAddedIds = new string[0], ReviewChangedIds = new string[0];
			/// <summary>
			/// Cleared when an attribute entry has no AttributeId, UserAttributes is neither an
			/// array nor null, or a review key map cannot be resolved.
			/// </summary>
			public bool ConfigurationEvidenceValid = true;

			/// <summary>
			/// MemberwiseClone copies the strings and scalars. The arrays are then rebuilt and the
			/// attributes cloned, so the copy shares no mutable arrays, and null arrays become
			/// empty ones.
			/// </summary>
			internal Child Clone()
			{
				Child copy = (Child)MemberwiseClone();
				copy.UserAttributeIds = UserAttributeIds == null
					? new string[0] : UserAttributeIds.ToArray();
				copy.UserAttributes = UserAttributes == null ? new Attribute[0]
					: UserAttributes.Select(a => a.Clone()).ToArray();
				copy.ReviewAddedIds = ReviewAddedIds == null ? new string[0] : ReviewAddedIds.ToArray();
				copy.ReviewChangedIds = ReviewChangedIds == null ? new string[0]
					: ReviewChangedIds.ToArray();
				return copy;
			}
		}
		internal sealed class Attribute
		{
			public string Id, PersistedValue, DefaultValue;
			public bool? RequiresPersistence;
			internal Attribute Clone() { return (Attribute)MemberwiseClone(); }
		}

		/// <summary>
		/// The first child seen for a controller ID stays here even after a duplicate marks it
		/// ambiguous; _ambiguous hides it from the snapshots and CheckLiveDevice.
		/// </summary>
		private readonly Dictionary<string, Child> _children =
			new Dictionary<string, Child>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> _ambiguous =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Holds "controllerId|liveModel" pairs that CheckLiveDevice has already reported.
		/// </summary>
		private readonly HashSet<string> _reportedLive =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> _issues = new List<string>();
		// Exact Home model strings; aliases/linked variants deliberately excluded.
		private static readonly HashSet<string> KnownModels = new HashSet<string>(
			StringComparer.OrdinalIgnoreCase) { "LightOnOff", "LightDim", "LightCT",
			"LightColor", "SocketOnOff", "Thermostat", "RoomAirConditioner", "Fan",
			"WindowCovering", "DoorLock", "GarageDoor", "PushButton", "SensorContact",
			"SensorTemperature", "SensorLight", "SensorOccupancy", "SensorHumidity",
			"PulseTrigger", "SceneTrigger", "GenericDevice", "Container" };

		internal IEnumerable<string> Issues { get { return _issues; } }
		internal int ChildCount { get { return _children.Count; } }
		internal int AmbiguousControllerCount { get { return _ambiguous.Count; } }

		// Snapshot accessors so async startup falls back without mutable shared state.
		internal HashSet<string> GetControllerIdsSnapshot()
		{
			return new HashSet<string>(_children.Keys.Where(id => !_ambiguous.Contains(id)),
				StringComparer.OrdinalIgnoreCase);
		}
		internal Dictionary<string, Child> GetChildrenSnapshot()
		{
			return _children.Where(kvp => !_ambiguous.Contains(kvp.Key))
				.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Clone(),
					StringComparer.OrdinalIgnoreCase);
		}

		internal static SavedChildIdentityAudit Read(JObject manifest, string driverId)
		{
			SavedChildIdentityAudit audit = new SavedChildIdentityAudit();
			// Reconstruct Home UI property references before evaluating saved fields.
			SavedManifestReferenceResolver refs = new SavedManifestReferenceResolver(manifest);
			Func<JToken, JObject> resolve = refs.Resolve;
			// Both the Devices map and the gateway entry can be references, so each is resolved.
			// If any step is missing, the chain yields null and an empty audit is returned.
			JObject gateway = resolve(resolve(manifest?["Devices"])?[driverId]);
			JArray children = gateway?["ChildDevices"] as JArray;
			if (children == null) return audit;

			foreach (JToken raw in children)
			{
				JObject child = resolve(raw);
				if (!(child?["ConnectionInfos"] is JArray infos)) continue;
				// Only connection infos for this gateway count, and blank IDs are dropped. IDs are
				// de-duplicated case-insensitively, so "ABC" and "abc" count as one controller.
				string[] controllers = infos.Select(resolve)
					.Where(c => c != null && c["GatewayId"]?.ToString() == driverId)
					.Select(c => (string)c["GatewayManagedDeviceId"])
					.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase)
					.ToArray();
				// A child with no matching controller is skipped silently; one with several is
				// reported and skipped.
				if (controllers.Length != 1)
				{ if (controllers.Length > 1) audit._issues.Add(
					"HostId=[" + child["Id"] + "] has multiple backend controller IDs."); continue; }

				int needed;
				if (!int.TryParse(child["ConfigurationNeeded"]?.ToString(), out needed)) needed = -1;
				JArray attributes = child["UserAttributes"] as JArray;
				List<string> attributeIds = new List<string>();
				List<Attribute> details = new List<Attribute>();
				// UserAttributes is a persisted .NET IList; JSON null is legal and empty.
				bool configEvidence = child["UserAttributes"] == null
					|| child["UserAttributes"].Type == JTokenType.Null || attributes != null;
				if (attributes != null) foreach (JToken a in attributes)
				{
					JObject attribute = resolve(a); string id = attribute == null
						? null : (string)attribute["AttributeId"];
					if (!string.IsNullOrWhiteSpace(id))
					{
						attributeIds.Add(id);
						// bool.TryParse accepts the "True"/"False" text a JSON boolean produces;
						// anything else leaves RequiresPersistence null.
						bool required; string requiredText = attribute["RequiresPersistence"]?.ToString();
						details.Add(new Attribute { Id = id,
							PersistedValue = attribute["PersistedValue"]?.ToString(),
							DefaultValue = attribute["DefaultValue"]?.ToString(),
							RequiresPersistence = bool.TryParse(requiredText, out required) ? required : (bool?)null
						});
					}
					else configEvidence = false;
				}
				JObject driverInfo = resolve(child["DriverInformation"]);
				Child saved = new Child { HostId = child["Id"]?.ToString(),
					ControllerId = controllers[0], Make = (string)child["Make"],
					Model = (string)child["Model"], SerialNumber = (string)child["SerialNumber"],
					ConfigurationNeeded = needed,
					UserAttributeCount = attributes?.Count ?? 0,
					UserAttributeIds = attributeIds.ToArray(), RoomId = child["RoomId"]?.ToString(),
					DriverDeviceType = ReadScalar(driverInfo?["DeviceType"]),
					DriverUxCategory = ReadScalar(driverInfo?["DriverUxCategory"]),
					UserAttributes = details.ToArray(),
					ReviewAddedIds = ReadReviewKeys(child["ConfigurationNeededAttributesAddedById"],
						resolve, ref configEvidence),
					ReviewChangedIds = ReadReviewKeys(child["ConfigurationNeededAttributesChangedById"],
						resolve, ref configEvidence)
				};
				saved.ConfigurationEvidenceValid = configEvidence;
				// A repeated controller ID is not stored again; it becomes ambiguous and adds one
				// issue for each extra occurrence.
				if (audit._children.ContainsKey(saved.ControllerId))
				{ audit._ambiguous.Add(saved.ControllerId); audit._issues.Add(
					"Duplicate saved ControllerId=[" + saved.ControllerId + "]."); }
				else audit._children.Add(saved.ControllerId, saved);
			}
			foreach (Child saved in audit._children.Values)
			{
				Guid serial, controller;
				// Only pairs where both values parse as GUIDs are checked. Guid equality ignores
				// case and braces, so "{A...}" and "a..." compare equal and are skipped.
				if (!(Guid.TryParse(saved.SerialNumber, out serial)
					&& Guid.TryParse(saved.ControllerId, out controller)) || serial == controller)
					continue;
				Child serialOwner;
				// This looks up the serial as a controller ID, which finds the saved child whose
				// backend ID equals this serial.
				string owner = audit._children.TryGetValue(saved.SerialNumber, out serialOwner)
					? serialOwner.HostId : "not-in-snapshot";
				audit._issues.Add("HostId=[" + saved.HostId + "], ControllerId=["
					+ saved.ControllerId + "], SavedModel=[" + saved.Model
					+ "], SavedSerial=[" + saved.SerialNumber
					+ "], SerialBelongsToHostId=[" + owner + "]. UUID serial disagrees with "
					+ "saved backend controller ID; startup success does not establish "
					+ "saved-child recovery.");
			}
			return audit;
		}
		private static string ReadScalar(JToken token)
		{
			// Only a non-null scalar yields text; objects, arrays and JSON null give null.
			return token is JValue && token.Type != JTokenType.Null ? token.ToString() : null;
		}
		private static string[] ReadReviewKeys(JToken token, Func<JToken, JObject> resolve, ref bool valid)
		{
			if (token == null || token.Type == JTokenType.Null) return new string[0];
			JObject values = resolve(token);
			// A value that does not resolve to an object, or still carries "$ref" after resolving,
			// marks the evidence invalid.
			if (values == null || values["$ref"] != null) { valid = false; return new string[0]; }
			// The property names are the attribute IDs; the values are ignored, and "$id" is
			// bookkeeping, not a key.
			return values.Properties().Where(p => p.Name != "$id").Select(p => p.Name).ToArray();
		}

		/// <summary>
		/// Returns null when there is nothing to report. The controller must be known and
		/// unambiguous, and the saved model must be in KnownModels.
		/// </summary>
		internal string CheckLiveDevice(string controllerId, string liveModel)
		{
			Child saved;
			if (_ambiguous.Contains(controllerId) || !_children.TryGetValue(controllerId, out saved))
				return null;
			string expected = (saved.Model ?? string.Empty).Trim().ToLowerInvariant();
			string live = (liveModel ?? string.Empty).Trim().ToLowerInvariant();
			// Both sides are trimmed and lowercased, so "LightDim " and "lightdim" match.
			// _reportedLive.Add runs only when the models differ, and it returns false the second
			// time, so saved "LightDim" against live "LightOnOff" is reported once.
			if (!KnownModels.Contains(expected) || expected == live
				|| !_reportedLive.Add(controllerId + "|" + live)) return null;
			return "HostId=[" + saved.HostId + "], ControllerId=[" + controllerId
				+ "], SavedModel=[" + expected + "], LiveModel=[" + live
				+ "]. Saved model differs from backend type. Live routing retains the "
				+ "backend controller ID; Home's saved association requires verification.";
		}
	}
}

/*
 * Describes a managed device's identity as an entity data type whose string fields are validated
 * and trimmed once at construction and cannot be changed from outside afterwards.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Definitions
{
	[EntityDataType(Id = "platform:ManagedDevice")]
	public class PlatformManagedDevice
	{
		public PlatformManagedDevice(
			string name,
			string manufacturer,
			string model,
			string serialNumber,
			DeviceUxCategory uxCategory,
			string briefDescription)
		{
			Name = RequireMetadataValue(name, nameof(name));
			Manufacturer = RequireMetadataValue(manufacturer, nameof(manufacturer));
			// Model is also lowercased with the invariant culture, so "  XR-200 " is stored as
			// "xr-200".
			Model = RequireMetadataValue(model, nameof(model)).ToLowerInvariant();
			SerialNumber = RequireMetadataValue(serialNumber, nameof(serialNumber));
			// UxCategory is stored as passed, without any check.
			UxCategory = uxCategory;
			BriefDescription = RequireMetadataValue(briefDescription, nameof(briefDescription));
		}

		/// <summary>
		/// Trims the value, with null treated as empty, and throws ArgumentException naming the
		/// parameter when nothing remains, so whitespace-only input is rejected.
		/// </summary>
		private static string RequireMetadataValue(string value, string parameterName)
		{
			string normalized = (value ?? string.Empty).Trim();

			if (normalized.Length == 0)
				throw new System.ArgumentException("Managed-device metadata cannot be null or blank.", parameterName);

			return normalized;
		}

		[EntityProperty]
		public string Name { get; private set; }

		[EntityProperty]
		public string Manufacturer { get; private set; }

		[EntityProperty]
		public string Model { get; private set; }

		[EntityProperty]
		public string SerialNumber { get; private set; }

		[EntityProperty]
		public DeviceUxCategory UxCategory { get; private set; }

		[EntityProperty]
		public string BriefDescription { get; private set; }
	}
}

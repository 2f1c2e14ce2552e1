/*
 * Shared ids for the driver: a device category type exposed to the SDK's entity model, numeric
 * cluster and attribute ids, and the string keys for configuration items.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Definitions
{
	/// <summary>
	/// Members have no explicit values, so each is numbered by its position from 0; inserting or
	/// reordering members changes the numbers of every member after it.
	/// </summary>
	[EntityDataType(Id = "crestron:DeviceUxCategory")]
	public enum DeviceUxCategory
	{
		Appliance,
		Fan,
		GarageDoor,
		Hvac,
		Light,
		Lock,
		Outlet,
		Scanner,
		Sensor,
		Shade
	}

	/// <summary>
	/// Explicit values let a cast to int give the id numbers directly.
	/// </summary>
	public enum ClusterId
	{
		OnOff = 0x0006,
		DoorLock = 0x0101
	}

	public enum AttributeId
	{
		GarageDoorLockState = 0x3F00
	}

	public enum StandardAttributeId
	{
		Name = 0xF001,
		RoomId = 0xF002,
		BridgedDeviceBasicInformationReachable = 0xF003,
		FirmwareVersion = 0xF008
	}

	public enum EndpointClusterEnum
	{
		RelativeHumidityMeasurement = 0x0405
	}

	public static class Definitions
	{
		public static class DriverMethodIds
		{
		}

		public static class ConfigurationItemIds
		{
			public const string Host = "Host";
			public const string Port = "Port";
			public const string Token = "Token";
			public const string VisibilityRoom = "VisibilityRoom";
			public const string VisibilityHome = "VisibilityHome";
			public const string VisibilityHVACMODES = "VisibilityHVACMODES";
			public const string AdvancedShadesMode = "AdvancedShadesMode";
			public const string ShadedPercentVisibility = "ShadedPercentVisibility";
			public const string ContainerLevel = "ContainerLevel";
			public const string ContainerOrder = "ContainerOrder";
		}
	}
}

// Stand-in for the Crestron SDK (entity attributes): not Crestron's code; written from VELLERA's callers.
using System;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class EntityPropertyAttribute : Attribute
	{
		public string Id { get; set; }
		public string FriendlyName { get; set; }
		public string RangeProperty { get; set; }
		public string RelativeRangeProperty { get; set; }
		public string Units { get; set; }
		public double RangeMinimum { get; set; }
		public double RangeMaximum { get; set; }
		public double RangeStepSize { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class EntityPropertyMetadataAttribute : Attribute
	{
		public bool ExtensionUiProperty { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class EntityCommandAttribute : Attribute
	{
		public EntityCommandAttribute() { }
		public EntityCommandAttribute(string id) { Id = id; }
		public string Id { get; set; }
		public string FriendlyName { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class EntityCommandMetadataAttribute : Attribute
	{
		public bool Programmable { get; set; }
	}

	[AttributeUsage(AttributeTargets.Event)]
	public sealed class EntityEventAttribute : Attribute
	{
		public string Id { get; set; }
		public string FriendlyName { get; set; }
		public string NameLocalizationKey { get; set; }
	}

	[AttributeUsage(AttributeTargets.Event)]
	public sealed class EntityEventMetadataAttribute : Attribute
	{
		public bool Programmable { get; set; }
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class EntityParameterAttribute : Attribute
	{
		public bool OptionalFeature { get; set; }
		public bool OptionalParameter { get; set; }
		public string RangeProperty { get; set; }
		public string RelativeRangeProperty { get; set; }
		public string Units { get; set; }
		public object DefaultValue { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Struct)]
	public sealed class EntityDataTypeAttribute : Attribute
	{
		public string Id { get; set; }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class EntityFeatureAttribute : Attribute
	{
	}
}

// Stand-in for the Crestron SDK (entity data values and definitions): not Crestron's code; written from VELLERA's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	public enum DriverEntityValueType
	{
		Null,
		Logic,
		Numeric,
		String,
		Range,
		RelativeRange,
		Object,
		List
	}

	public class DriverEntityValue
	{
		public DriverEntityValue(string value) : this((object)value, DriverEntityValueType.String) { }
		public DriverEntityValue(bool value) : this(value, DriverEntityValueType.Logic) { }
		public DriverEntityValue(double value) : this(value, DriverEntityValueType.Numeric) { }
		public DriverEntityValue(long value) : this(value, DriverEntityValueType.Numeric) { }
		public DriverEntityValue(DriverEntityValueRange value) : this(value, DriverEntityValueType.Range) { }
		public DriverEntityValue(DriverEntityValueRelativeRange value) : this(value, DriverEntityValueType.RelativeRange) { }

		private DriverEntityValue(object value, DriverEntityValueType type)
		{
			Value = value;
			ValueType = value == null ? DriverEntityValueType.Null : type;
		}

		public object Value { get; }
		public DriverEntityValueType ValueType { get; }

		/// <summary>Wraps any CLR value: primitives by their kind, lists as List, other objects (enums, data types) as Object.</summary>
		public static DriverEntityValue FromObject(object value)
		{
			switch (value)
			{
				case null: return new DriverEntityValue(null, DriverEntityValueType.Null);
				case DriverEntityValue v: return v;
				case string s: return new DriverEntityValue(s);
				case bool b: return new DriverEntityValue(b);
				case DriverEntityValueRange r: return new DriverEntityValue(r);
				case DriverEntityValueRelativeRange r: return new DriverEntityValue(r);
				case Enum e: return new DriverEntityValue(e, DriverEntityValueType.Object);
				case IConvertible c when IsNumber(c): return new DriverEntityValue(Convert.ToDouble(c, CultureInfo.InvariantCulture));
				case IEnumerable list: return new DriverEntityValue(list.Cast<object>().Select(FromObject).ToList(), DriverEntityValueType.List);
				default: return new DriverEntityValue(value, DriverEntityValueType.Object);
			}
		}

		private static bool IsNumber(IConvertible c)
		{
			var code = c.GetTypeCode();
			return code >= TypeCode.SByte && code <= TypeCode.Decimal;
		}

		public override string ToString()
		{
			switch (Value)
			{
				case null: return string.Empty;
				case bool b: return b ? "true" : "false";
				case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
				case IEnumerable list when !(Value is string): return "[" + string.Join(", ", list.Cast<object>()) + "]";
				default: return Value.ToString();
			}
		}
	}

	public class DriverEntityValueRange
	{
		public DriverEntityValueRange(double? minimum, double? maximum, double? stepSize)
		{
			Minimum = minimum;
			Maximum = maximum;
			StepSize = stepSize;
		}

		public double? Minimum { get; }
		public double? Maximum { get; }
		public double? StepSize { get; }

		public override string ToString() { return Minimum + ".." + Maximum + " step " + StepSize; }
	}

	public class DriverEntityValueRelativeRange
	{
		public DriverEntityValueRelativeRange(double stepSize) { StepSize = stepSize; }
		public double StepSize { get; }
		public override string ToString() { return "step " + StepSize; }
	}

	public sealed class DriverEntityValueListItemUpdate
	{
		public DriverEntityValueListItemUpdate(string kind, int index, DriverEntityValue value)
		{
			Kind = kind;
			Index = index;
			Value = value;
		}

		public string Kind { get; }
		public int Index { get; }
		public DriverEntityValue Value { get; }
	}

	public class DriverEntityValueUpdate
	{
		private DriverEntityValueUpdate(DriverEntityValueListItemUpdate item) { Item = item; }
		public DriverEntityValueListItemUpdate Item { get; }
		public static DriverEntityValueUpdate Create(DriverEntityValueListItemUpdate update) { return new DriverEntityValueUpdate(update); }
		public static DriverEntityValueListItemUpdate CreateListInsertion(int index, DriverEntityValue value) { return new DriverEntityValueListItemUpdate("insert", index, value); }
		public static DriverEntityValueListItemUpdate Create(int index, DriverEntityValue value) { return new DriverEntityValueListItemUpdate("replace", index, value); }
		public static DriverEntityValueListItemUpdate CreateDeletion(int index) { return new DriverEntityValueListItemUpdate("delete", index, null); }
	}

	public class DriverEntityCommandResult
	{
		public static readonly DriverEntityCommandResult Completed = new DriverEntityCommandResult(false, null);

		public DriverEntityCommandResult(bool isError, DriverEntityValue value)
		{
			IsError = isError;
			Value = value;
		}

		public bool IsError { get; }
		public DriverEntityValue Value { get; }
		public override string ToString() { return (IsError ? "Error" : "Completed") + (Value == null ? string.Empty : ": " + Value); }
	}

	public class DriverEntityLocalizedString
	{
		public DriverEntityLocalizedString(string text, string localizationKey)
		{
			Text = text;
			LocalizationKey = localizationKey;
		}

		public string Text { get; }
		public string LocalizationKey { get; }
	}

	public class DriverEntityParameterDefinition
	{
	}

	public class DriverEntityPropertyDefinition
	{
	}

	public class DriverEntityCommandDefinition
	{
		public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, object returnType, string description, DriverEntityLocalizedString name)
		{
			Parameters = parameters;
			Description = description;
			Name = name;
		}

		public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; }
		public string Description { get; }
		public DriverEntityLocalizedString Name { get; }
	}

	public class DriverEntityCommandMetadata
	{
		public DriverEntityCommandMetadata(bool programmable, bool extensionUiCommand) { }
	}

	public class DriverEntityPropertyMetadata
	{
		public DriverEntityPropertyMetadata(bool readable, bool extensionUiProperty, bool persistent) { }
	}

	public class DriverEntityEvent
	{
		public DriverEntityEvent(string id, object data = null)
		{
			Id = id;
			Data = data;
		}

		public string Id { get; }
		public object Data { get; }
	}

	public class DriverEntityEventDefinition
	{
		public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString name)
		{
			Name = name;
		}

		public DriverEntityLocalizedString Name { get; }
	}

	public class DriverEntityEventMetadata
	{
		public DriverEntityEventMetadata(bool programmable, IEnumerable<string> tags) { Programmable = programmable; }
		public bool Programmable { get; }
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration
{
	public static class ConfigurationItemBaseAttributeIds { }
	public static class StringConfigurationItemAttributeIds { }
	public static class ListConfigurationItemAttributeIds { }
	public static class BooleanConfigurationItemAttributeIds { }
	public static class PrimitiveConfigurationItemAttributeIds { }
}

namespace Crestron.DeviceDrivers.EntityModel.Data.DeviceDiscovery { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.EntityModel.Lighting { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.EntityModel.EntityModel { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.EntityModel.Logging { public enum LogEntryLevel { Debug, Information, Warning, Error } }
namespace Crestron.DeviceDrivers.API { public enum LogEntryLevel { Debug, Information, Warning, Error } }
namespace Crestron.DeviceDrivers.API.Primitives { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.API.Attributes { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.API.BasicTypes { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.API.Clusters { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.API.EntityFramework { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.API.EntityFramework.Traits { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.SDK.Reactor { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.SDK.Model { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.SDK.Drivers { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.SDK.EntityModel.Services { internal static class NamespacePlaceholder { } }
namespace Crestron.DeviceDrivers.SDK.EntityModel.Logging { internal static class NamespacePlaceholder { } }

// Stand-in for the Crestron SDK (driver controller, configuration, resources, logging): not Crestron's code; written from VELLERA's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;
using Crestron.SimplSharp;

namespace Crestron.DeviceDrivers.EntityModel
{
	public abstract class DriverAssemblyEntryPoint
	{
		public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
	}

	public class DriverControllerCreationArgs
	{
		public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath)
		{
			DriverId = driverId;
			DriverDataDirectoryPath = driverDataDirectoryPath;
		}

		public string DriverId { get; }
		public string DriverDataDirectoryPath { get; }
	}

	public interface IDriverControllerLocalization
	{
	}

	public class DriverEntityState
	{
		public DriverEntityState(string controllerId, IReadOnlyDictionary<string, DriverEntityValue> properties)
		{
			ControllerId = controllerId;
			Properties = properties;
		}

		public string ControllerId { get; }
		public IReadOnlyDictionary<string, DriverEntityValue> Properties { get; }
	}

	/// <summary>What the host sees of a driver: its controllers (root and children), their properties, commands, events and configuration.</summary>
	public abstract class DriverController
	{
		public event Action<string, string, DriverEntityValue> PropertyChanged;
		public event Action<string, DriverEntityEvent> EventRaised;

		public abstract IReadOnlyList<string> GetControllerIds();
		protected abstract ConfigurableDriverEntity FindController(string controllerId);
		public abstract object GetChildMetadata(string controllerId);

		public BaseDriverEntity GetEntity(string controllerId) { return FindController(controllerId)?.Entity; }

		public IDriverConfigurationController GetConfigurationController(string controllerId) { return FindController(controllerId)?.ConfigurationController; }

		public virtual DriverEntityState GetState(string controllerId)
		{
			var entity = GetEntity(controllerId);
			if (entity == null) return null;
			var values = new Dictionary<string, DriverEntityValue>();
			foreach (var id in entity.PropertyIds)
			{
				try { values[id] = entity.GetPropertyValue(id); }
				catch (Exception ex) { values[id] = new DriverEntityValue("<error: " + ex.Message + ">"); }
			}
			return new DriverEntityState(controllerId, values);
		}

		public DriverEntityValue GetPropertyValue(string controllerId, string propertyId) { return GetEntity(controllerId)?.GetPropertyValue(propertyId); }

		public DriverEntityCommandResult ExecuteCommand(string controllerId, string commandId, IDictionary<string, DriverEntityValue> args)
		{
			var entity = GetEntity(controllerId);
			return entity == null
				? new DriverEntityCommandResult(true, new DriverEntityValue("Unknown controller '" + controllerId + "'."))
				: entity.ExecuteCommand(commandId, args);
		}

		protected void OnPropertyChanged(string controllerId, string propertyId, DriverEntityValue value) { PropertyChanged?.Invoke(controllerId, propertyId, value); }
		protected void OnEventRaised(string controllerId, DriverEntityEvent evt) { EventRaised?.Invoke(controllerId, evt); }
	}

	public class ConfigurationItem
	{
		public ConfigurationItem(string id, string label, string type, string value)
		{
			Id = id;
			Label = label;
			Type = type;
			Value = value;
		}

		public string Id { get; }
		public string Label { get; }
		public string Type { get; }
		public string Value { get; set; }
	}

	public class ConfigurationStep
	{
		public ConfigurationStep(string id, IList<ConfigurationItem> items)
		{
			Id = id;
			Items = items;
		}

		public string Id { get; }
		public IList<ConfigurationItem> Items { get; }
	}

	public class ConfigurationValueCollection : Dictionary<string, string>
	{
	}

	public class ApplyConfigurationResult
	{
		public static readonly ApplyConfigurationResult Succeeded = new ApplyConfigurationResult(true);
		public ApplyConfigurationResult(bool success, string errorMessage = null)
		{
			Success = success;
			ErrorMessage = errorMessage;
		}

		public bool Success { get; }
		public string ErrorMessage { get; }
		public static ApplyConfigurationResult Failed(string message) { return new ApplyConfigurationResult(false, message); }
	}

	public class ApplyConfigurationStepResult
	{
		public static readonly ApplyConfigurationStepResult Succeeded = new ApplyConfigurationStepResult(true);
		public ApplyConfigurationStepResult(bool success, string errorMessage = null)
		{
			Success = success;
			ErrorMessage = errorMessage;
		}

		public bool Success { get; }
		public string ErrorMessage { get; }
		public static ApplyConfigurationStepResult Failed(string message) { return new ApplyConfigurationStepResult(false, message); }
	}

	public class DriverControllerStatus
	{
		public DriverControllerStatus(bool isOnline, string message)
		{
			IsOnline = isOnline;
			Message = message;
		}

		public bool IsOnline { get; }
		public string Message { get; }
	}

	public class StatusChangedEventArgs : EventArgs
	{
		public StatusChangedEventArgs(DriverControllerStatus status) { Status = status; }
		public DriverControllerStatus Status { get; }
	}

	public delegate void TransportTx(string message);

	public class ConfigurationListChangedEventArgs : EventArgs
	{
		public ConfigurationListChangedEventArgs(string controllerId, IEnumerable<ConfigurationItem> added)
		{
			ControllerId = controllerId;
			ConfigurationItemsAdded = added;
		}

		public string ControllerId { get; }
		public IEnumerable<ConfigurationItem> ConfigurationItemsAdded { get; }
	}

	public class ConfigurationItemsUpdatedEventArgs : EventArgs
	{
		public ConfigurationItemsUpdatedEventArgs(string controllerId, IEnumerable<ConfigurationItem> items)
		{
			ControllerId = controllerId;
			ConfigurationItems = items;
		}

		public string ControllerId { get; }
		public IEnumerable<ConfigurationItem> ConfigurationItems { get; }
	}
}

namespace Crestron.DeviceDrivers.SDK
{
	public interface IComponentLogger
	{
	}

	public interface IDriverLogger
	{
		IComponentLogger GetComponentLogger(string componentType, string componentName);
		Crestron.DeviceDrivers.EntityModel.Logging.LogEntryLevel GetLoggingLevel();
	}

	/// <summary>Component-scoped logger; the stand-in host prints what it is given.</summary>
	public class ComponentLogger : IComponentLogger
	{
		public ComponentLogger(IDriverLogger driverLogger, string componentType, string componentName)
		{
			ComponentType = componentType;
			ComponentName = componentName;
		}

		public string ComponentType { get; }
		public string ComponentName { get; }
	}

	/// <summary>The driver's definition (its embedded JSON), read from the entry assembly.</summary>
	public class DriverImplementationResources
	{
		private DriverImplementationResources(string definitionJson, IComponentLogger initLogger)
		{
			DefinitionJson = definitionJson;
			InitLogger = initLogger;
		}

		public string DefinitionJson { get; }
		public IComponentLogger InitLogger { get; }

		public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPointType, string jsonResourceName)
		{
			using (var stream = entryPointType.Assembly.GetManifestResourceStream(jsonResourceName)
				?? throw new InvalidOperationException("Driver definition '" + jsonResourceName + "' is not embedded."))
			using (var reader = new StreamReader(stream))
			{
				var json = reader.ReadToEnd();
				using (JsonDocument.Parse(json)) { }
				return new DriverImplementationResources(json, new ComponentLogger(null, "Driver", args?.DriverId));
			}
		}
	}
}

namespace Crestron.DeviceDrivers.SDK.Events
{
	public class LogEventArgs : EventArgs
	{
		public LogEventArgs(string message) { Message = message; }
		public string Message { get; }
	}

	public class LogEntryLevelChangedArgs : EventArgs
	{
	}
}

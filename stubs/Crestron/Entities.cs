// Stand-in for the Crestron SDK (reflected driver entities): not Crestron's code; written from VELLERA's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public interface IDriverEntity
	{
		string ControllerId { get; }
	}

	public sealed class EntityTypeLookup
	{
	}

	public sealed class MessageHandler
	{
	}

	public abstract class PropertyInstance
	{
		protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata) { }
		public abstract DriverEntityValue GetValue(object instance, EntityTypeLookup typeLookup);
	}

	public abstract class CommandInstance
	{
		protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, string[] parameterNames)
		{
			Id = id;
			ParameterNames = parameterNames ?? new string[0];
		}

		public string Id { get; }
		public string[] ParameterNames { get; }
		public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback);
	}

	public abstract class EventInstance
	{
		protected EventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata) { }
		public abstract Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup);
	}

	/// <summary>The entity's UI definition: the XML itself, or the path of a file holding it.</summary>
	public class UiDefinitionProperty : PropertyInstance
	{
		private readonly string _xmlOrPath;

		public UiDefinitionProperty(string uiDefinitionXmlOrPath, IComponentLogger logger) : base(null, null)
		{
			_xmlOrPath = uiDefinitionXmlOrPath;
		}

		public override DriverEntityValue GetValue(object instance, EntityTypeLookup typeLookup)
		{
			var isPath = !string.IsNullOrEmpty(_xmlOrPath) && !_xmlOrPath.TrimStart().StartsWith("<") && File.Exists(_xmlOrPath);
			return new DriverEntityValue(isPath ? File.ReadAllText(_xmlOrPath) : _xmlOrPath);
		}
	}

	/// <summary>extension:doCommand: runs the command named by the "command" argument with the other arguments.</summary>
	public class ExtensionDoCommandExecutor : CommandInstance
	{
		private readonly Func<string, CommandInstance> _getCommand;

		public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, IComponentLogger logger)
			: base("extension:doCommand", null, null, new[] { "command" })
		{
			_getCommand = getCommand;
		}

		public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
		{
			DriverEntityValue name;
			var command = args != null && args.TryGetValue("command", out name) ? _getCommand(name.ToString()) : null;
			if (command == null)
			{
				resultCallback?.Invoke(new DriverEntityCommandResult(true, new DriverEntityValue("Unknown command.")));
				return;
			}
			command.Execute(instance, args.Where(a => a.Key != "command").ToDictionary(a => a.Key, a => a.Value), typeLookup, resultCallback);
		}
	}

	/// <summary>extension:setPropertyValue: runs the property's setter command ("property" argument) with the "value" argument.</summary>
	public class ExtensionSetPropertyValueExecutor : CommandInstance
	{
		private readonly Func<string, CommandInstance> _getCommand;

		public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, IComponentLogger logger)
			: base("extension:setPropertyValue", null, null, new[] { "property", "value" })
		{
			_getCommand = getCommand;
		}

		public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
		{
			DriverEntityValue property, value;
			var command = args != null && args.TryGetValue("property", out property) && args.TryGetValue("value", out value) ? _getCommand(property.ToString()) : null;
			if (command == null)
			{
				resultCallback?.Invoke(new DriverEntityCommandResult(true, new DriverEntityValue("Unknown property.")));
				return;
			}
			var name = command.ParameterNames.FirstOrDefault() ?? "value";
			command.Execute(instance, new Dictionary<string, DriverEntityValue> { { name, args["value"] } }, typeLookup, resultCallback);
		}
	}

	public abstract class BaseDriverEntity : IDriverEntity
	{
		private readonly ConcurrentDictionary<string, KeyValuePair<object, PropertyInstance>> _properties = new ConcurrentDictionary<string, KeyValuePair<object, PropertyInstance>>();
		private readonly ConcurrentDictionary<string, KeyValuePair<object, CommandInstance>> _commands = new ConcurrentDictionary<string, KeyValuePair<object, CommandInstance>>();
		private readonly ConcurrentDictionary<string, EventInstance> _events = new ConcurrentDictionary<string, EventInstance>();
		private readonly List<ConfigurableDriverEntity> _children = new List<ConfigurableDriverEntity>();
		private readonly Dictionary<string, object> _childMetadata = new Dictionary<string, object>();

		protected BaseDriverEntity(string controllerId)
		{
			ControllerId = controllerId;
		}

		public string ControllerId { get; }

		public event Action<string, DriverEntityValue> PropertyChanged;
		public event Action<DriverEntityEvent> EventRaised;
		public event Action ChildrenChanged;

		public IReadOnlyList<ConfigurableDriverEntity> ChildControllers
		{
			get { lock (_children) return _children.ToList(); }
		}

		public object GetChildMetadata(string controllerId)
		{
			lock (_children) return _childMetadata.TryGetValue(controllerId ?? string.Empty, out var metadata) ? metadata : null;
		}

		protected void AddChildController(ConfigurableDriverEntity child, object metadata)
		{
			lock (_children)
			{
				_children.RemoveAll(c => c.ControllerId == child.ControllerId);
				_children.Add(child);
				_childMetadata[child.ControllerId] = metadata;
			}
			ChildrenChanged?.Invoke();
		}

		protected void UpdateChildMetadata(string controllerId, object metadata)
		{
			lock (_children)
			{
				if (!_childMetadata.ContainsKey(controllerId)) return;
				_childMetadata[controllerId] = metadata;
			}
			ChildrenChanged?.Invoke();
		}

		protected void RemoveChildController(string controllerId)
		{
			lock (_children)
			{
				if (_children.RemoveAll(c => c.ControllerId == controllerId) == 0) return;
				_childMetadata.Remove(controllerId);
			}
			ChildrenChanged?.Invoke();
		}

		public void NotifyPropertyChanged(string propertyId, DriverEntityValue value)
		{
			PropertyChanged?.Invoke(propertyId, value);
		}

		// A list update is passed on as the property's whole current value.
		public void NotifyPropertyChanged(string propertyId, DriverEntityValueUpdate update)
		{
			PropertyChanged?.Invoke(propertyId, GetPropertyValue(propertyId));
		}

		public void RaiseEntityEvent(DriverEntityEvent evt)
		{
			EventRaised?.Invoke(evt);
		}

		protected void RaiseDefinitionChangedEvent()
		{
		}

		protected DriverEntityValue CreateValueForObject(object value)
		{
			return DriverEntityValue.FromObject(value);
		}

		protected DriverEntityValue CreateValueForObjects<T>(IEnumerable<T> values)
		{
			return DriverEntityValue.FromObject(values == null ? new List<object>() : values.Cast<object>().ToList());
		}

		protected void AddProperty(object instance, string propertyId, PropertyInstance property)
		{
			_properties[propertyId] = new KeyValuePair<object, PropertyInstance>(instance, property);
		}

		protected void AddCommand(object instance, string commandId, CommandInstance command)
		{
			_commands[commandId] = new KeyValuePair<object, CommandInstance>(instance, command);
		}

		protected void AddEvent(object instance, string eventId, EventInstance evt)
		{
			_events[eventId] = evt;
		}

		protected void RemoveProperty(string propertyId) { _properties.TryRemove(propertyId, out _); }
		public virtual void RemoveCommand(string commandId) { _commands.TryRemove(commandId, out _); }
		protected void RemoveEvent(string eventId) { _events.TryRemove(eventId, out _); }
		protected void RemoveTypeReference(string typeId) { }

		protected virtual CommandInstance GetCommand(string commandId)
		{
			return commandId != null && _commands.TryGetValue(commandId, out var entry) ? entry.Value : null;
		}

		public virtual IEnumerable<string> PropertyIds { get { return _properties.Keys; } }
		public virtual IEnumerable<string> CommandIds { get { return _commands.Keys; } }

		public virtual DriverEntityValue GetPropertyValue(string propertyId)
		{
			return propertyId != null && _properties.TryGetValue(propertyId, out var entry) ? entry.Value.GetValue(entry.Key, null) : null;
		}

		/// <summary>Runs a command the way the host does, and waits for its result.</summary>
		public DriverEntityCommandResult ExecuteCommand(string commandId, IDictionary<string, DriverEntityValue> args)
		{
			object instance = this;
			CommandInstance command = null;
			if (commandId != null && _commands.TryGetValue(commandId, out var entry))
			{
				instance = entry.Key;
				command = entry.Value;
			}
			command = command ?? GetCommand(commandId);
			if (command == null) return new DriverEntityCommandResult(true, new DriverEntityValue("Unknown command '" + commandId + "'."));
			DriverEntityCommandResult result = null;
			command.Execute(instance, args ?? new Dictionary<string, DriverEntityValue>(), null, r => result = r);
			return result ?? DriverEntityCommandResult.Completed;
		}

		public virtual void Dispose()
		{
		}
	}

	/// <summary>Finds the members marked [EntityProperty], [EntityCommand] and [EntityEvent] by their Id.</summary>
	public abstract class ReflectedAttributeDriverEntity : BaseDriverEntity
	{
		private Dictionary<string, PropertyInfo> _reflectedProperties;
		private Dictionary<string, MethodInfo> _reflectedCommands;
		private readonly object _reflectLock = new object();

		protected ReflectedAttributeDriverEntity(string controllerId) : base(controllerId)
		{
		}

		private void EnsureReflected()
		{
			lock (_reflectLock)
			{
				if (_reflectedProperties != null) return;
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				var type = GetType();
				var properties = new Dictionary<string, PropertyInfo>();
				foreach (var property in type.GetProperties(flags))
				{
					var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
					if (attribute != null && property.GetIndexParameters().Length == 0) properties[attribute.Id ?? property.Name] = property;
				}
				var commands = new Dictionary<string, MethodInfo>();
				foreach (var method in type.GetMethods(flags))
				{
					var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
					if (attribute != null) commands[attribute.Id ?? method.Name] = method;
				}
				foreach (var evt in type.GetEvents(flags))
				{
					var attribute = evt.GetCustomAttribute<EntityEventAttribute>();
					if (attribute != null) evt.GetAddMethod(true).Invoke(this, new object[] { CreateRaiser(evt.EventHandlerType, attribute.Id ?? evt.Name) });
				}
				_reflectedCommands = commands;
				_reflectedProperties = properties;
			}
		}

		private Delegate CreateRaiser(Type handlerType, string eventId)
		{
			var parameters = handlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			var raise = Expression.Call(Expression.Constant(this), typeof(BaseDriverEntity).GetMethod(nameof(RaiseEntityEvent)), Expression.Constant(new DriverEntityEvent(eventId)));
			return Expression.Lambda(handlerType, raise, parameters).Compile();
		}

		public override void RemoveCommand(string commandId)
		{
			EnsureReflected();
			lock (_reflectLock) _reflectedCommands.Remove(commandId);
			base.RemoveCommand(commandId);
		}

		public override IEnumerable<string> PropertyIds { get { EnsureReflected(); return _reflectedProperties.Keys.Union(base.PropertyIds).ToList(); } }
		public override IEnumerable<string> CommandIds { get { EnsureReflected(); return _reflectedCommands.Keys.Union(base.CommandIds).ToList(); } }

		public override DriverEntityValue GetPropertyValue(string propertyId)
		{
			EnsureReflected();
			if (propertyId != null && _reflectedProperties.TryGetValue(propertyId, out var property))
				return DriverEntityValue.FromObject(property.GetValue(this));
			return base.GetPropertyValue(propertyId);
		}

		protected override CommandInstance GetCommand(string commandId)
		{
			EnsureReflected();
			var added = base.GetCommand(commandId);
			if (added != null) return added;
			return commandId != null && _reflectedCommands.TryGetValue(commandId, out var method) ? new ReflectedCommand(commandId, method) : null;
		}

		/// <summary>A [EntityCommand] method: arguments are matched to its parameters by name.</summary>
		private sealed class ReflectedCommand : CommandInstance
		{
			private readonly MethodInfo _method;

			public ReflectedCommand(string id, MethodInfo method)
				: base(id, null, null, method.GetParameters().Select(p => p.Name).ToArray())
			{
				_method = method;
			}

			public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
			{
				var parameters = _method.GetParameters();
				var values = new object[parameters.Length];
				for (int i = 0; i < parameters.Length; i++)
				{
					var parameter = parameters[i];
					DriverEntityValue arg;
					if (args != null && args.TryGetValue(parameter.Name, out arg) && arg != null && arg.Value != null)
					{
						try { values[i] = Convert(arg.Value, parameter.ParameterType); }
						catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is OverflowException)
						{
							resultCallback?.Invoke(new DriverEntityCommandResult(true, new DriverEntityValue("Bad value for '" + parameter.Name + "': " + ex.Message)));
							return;
						}
					}
					else if (parameter.HasDefaultValue) values[i] = parameter.DefaultValue;
					else if (IsOptional(parameter)) values[i] = parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
					else
					{
						resultCallback?.Invoke(new DriverEntityCommandResult(true, new DriverEntityValue("Missing parameter '" + parameter.Name + "'.")));
						return;
					}
				}
				object result;
				try { result = _method.Invoke(instance, values); }
				catch (TargetInvocationException ex)
				{
					resultCallback?.Invoke(new DriverEntityCommandResult(true, new DriverEntityValue(ex.InnerException?.Message ?? ex.Message)));
					return;
				}
				resultCallback?.Invoke(_method.ReturnType == typeof(void) ? DriverEntityCommandResult.Completed : new DriverEntityCommandResult(false, DriverEntityValue.FromObject(result)));
			}

			private static bool IsOptional(ParameterInfo parameter)
			{
				var attribute = parameter.GetCustomAttribute<EntityParameterAttribute>();
				return attribute != null && (attribute.OptionalParameter || attribute.OptionalFeature);
			}

			private static object Convert(object value, Type type)
			{
				var target = Nullable.GetUnderlyingType(type) ?? type;
				if (target.IsInstanceOfType(value)) return value;
				if (target.IsEnum) return value is string s ? Enum.Parse(target, s, true) : Enum.ToObject(target, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
				return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
			}
		}
	}

	public class ConfigurableDriverEntity
	{
		public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, IDriverConfigurationController configurationController)
		{
			ControllerId = controllerId;
			Entity = entity;
			ConfigurationController = configurationController;
		}

		public string ControllerId { get; }
		public ReflectedAttributeDriverEntity Entity { get; }
		public IDriverConfigurationController ConfigurationController { get; }
	}

	public interface IDriverConfigurationController
	{
		event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
		event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
		event EventHandler<StatusChangedEventArgs> StatusChanged;
		ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> values);
		ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> values);
		ConfigurationValueCollection GetAllConfigurationValues();
		ConfigurationStep GetFirstConfigurationStep();
		DriverControllerStatus GetStatus();
		void SetTransportImplementation(TransportTx tx, Action<string, Action<string>> subscribe, Action<string, Action<string>> unsubscribe);
		void UnsetTransportImplementation();
	}

	/// <summary>Localized strings from the driver's data folder; this stand-in keeps only the folder.</summary>
	public class DataDirectoryLocalization : IDriverControllerLocalization
	{
		private DataDirectoryLocalization(string path) { Path = path; }
		public string Path { get; }

		public static DataDirectoryLocalization LoadIfExists(string dataDirectoryPath, IComponentLogger logger)
		{
			return !string.IsNullOrEmpty(dataDirectoryPath) && Directory.Exists(dataDirectoryPath) ? new DataDirectoryLocalization(dataDirectoryPath) : null;
		}
	}

	/// <summary>Routes the host's requests by controller id to the root entity and to each child that the root publishes.</summary>
	public class DispatchingDeviceController : DriverController
	{
		private readonly ConfigurableDriverEntity _root;
		private readonly HashSet<BaseDriverEntity> _hooked = new HashSet<BaseDriverEntity>();

		public DispatchingDeviceController(ConfigurableDriverEntity rootController, DriverControllerCreationArgs args, IDriverControllerLocalization localization)
		{
			_root = rootController;
			_root.Entity.ChildrenChanged += HookChildren;
			Hook(_root.ControllerId, _root.Entity);
			HookChildren();
		}

		private void HookChildren()
		{
			foreach (var child in _root.Entity.ChildControllers) Hook(child.ControllerId, child.Entity);
		}

		private void Hook(string controllerId, BaseDriverEntity entity)
		{
			lock (_hooked)
			{
				if (entity == null || !_hooked.Add(entity)) return;
			}
			var reflected = entity.PropertyIds; // reading the entity hooks its [EntityEvent] events, as the host does when a child is published
			entity.PropertyChanged += (id, value) => OnPropertyChanged(controllerId, id, value);
			entity.EventRaised += evt => OnEventRaised(controllerId, evt);
		}

		public override IReadOnlyList<string> GetControllerIds()
		{
			return new[] { _root.ControllerId }.Concat(_root.Entity.ChildControllers.Select(c => c.ControllerId)).ToList();
		}

		protected override ConfigurableDriverEntity FindController(string controllerId)
		{
			if (controllerId == _root.ControllerId) return _root;
			return _root.Entity.ChildControllers.FirstOrDefault(c => c.ControllerId == controllerId);
		}

		public override object GetChildMetadata(string controllerId)
		{
			return _root.Entity.GetChildMetadata(controllerId);
		}
	}
}

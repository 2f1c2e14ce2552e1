/*
 * Supplies entity-model pieces for an EntityContainer: a property whose value is held in memory, a
 * command that writes a named property through the container, and a relay command that forwards a
 * command key to a mapped device. Both commands first check that the instance they run against is
 * an EntityContainer, and they report back only through the result callback, either as Completed
 * or as an error carrying a message. The relay path reads the container's command map and requires
 * the mapping's container id to equal the container's ControllerId. It then looks the device up by
 * id and invokes the mapped command name on it at runtime.
 */
using System;
using System.Collections.Generic;
using VELLERA;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using static VELLERA.EntityContainer;

/// <summary>
/// The value lives in this object rather than on the instance: GetValue ignores its arguments and
/// returns whatever SetValue stored last, or the constructor's initial value.
/// </summary>
public class CustomPropertyInstance : PropertyInstance
{
	DriverEntityValue _value;
	/// <summary>
	/// Used only to label the value in ToString.
	/// </summary>
	readonly string _uniqueId;
	public CustomPropertyInstance(string uniqueId, DriverEntityPropertyDefinition definition,
		DriverEntityValue initialValue)
		: base(definition, new DriverEntityPropertyMetadata(true, true, false))
	{
		_uniqueId = uniqueId;
		_value = initialValue;
	}
	public void SetValue(DriverEntityValue value) => _value = value;
	
	public override
		DriverEntityValue? GetValue(object instance, EntityTypeLookup typeLookup) => _value;
	
	public override string ToString()
	{
		return string.Format(
			"[CustomPropertyInstance] {0}: {1}", _uniqueId, _value);
	}
}
public class EntityContainerSetPropertyValueCommand : CommandInstance
{
	static void LogDebug(string message)
	{
		MyLogger.LogDebug("C.Container", message);
	}
	/// <summary>
	/// Declares the command id, an empty parameter-definition dictionary, and the two argument
	/// names, property and value, that Execute reads.
	/// </summary>
	public EntityContainerSetPropertyValueCommand()
		: base(
			"extension:setPropertyValue",
			new DriverEntityCommandDefinition(new Dictionary<string, DriverEntityParameterDefinition>(), null,
				"Custom set property value command",
				new DriverEntityLocalizedString("Custom Set Property Value Command", "customSetPropertyCommand")),
			new DriverEntityCommandMetadata(false, true), new[] { "property", "value" })
	{
	} 
	public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup,
		Action<DriverEntityCommandResult> resultCallback)
	{
		LogDebug("[SUCCESS] ENTERING");
		if (instance is EntityContainer container)
		{
			
			// Both arguments must be present; each is passed in its ToString form to
			// AllPropertyValue, together with the container's ControllerId, and the returned
			// result code decides between success and error.
			if (args.TryGetValue("property", out var property) && args.TryGetValue("value", out var value))
			{
				// Pass the property and value to AllPropertyValue method
				var  ExtensionResult = container.AllPropertyValue(container.ControllerId, property.ToString(), value.ToString());
				LogDebug($"[UPDATE] Command execution result for property {property}: {ExtensionResult.ResultCode}, Message: {ExtensionResult.UserMessage}");
				
				// Check if ResultCode is Success
				if (ExtensionResult.ResultCode == OperationResultCode.Success)
				{
					LogDebug("[SUCCESS] Returning success result to resultCallback.");
					resultCallback?.Invoke(DriverEntityCommandResult.Completed); // Return success result
				}
				else
				{
					LogDebug("[ERROR] Returning error result to resultCallback.");
					resultCallback(new DriverEntityCommandResult(true, new DriverEntityValue(ExtensionResult.UserMessage))); // Return error result with message
				}
			}
			else
			{
				LogDebug("[ERROR] Missing property or value in command arguments.");
				// The ExtensionOperationResult only carries the message; the callback receives an
				// error result with that text.
				var error = new ExtensionOperationResult(OperationResultCode.Error, "Missing property or value.");
				resultCallback(new DriverEntityCommandResult(true, new DriverEntityValue(error.UserMessage))); // Return error result with message
			}
		}
		else
		{
			LogDebug("[ERROR] Invalid instance type for Execute command.");
			var error = new ExtensionOperationResult(OperationResultCode.Error, "Invalid instance type.");
			resultCallback(new DriverEntityCommandResult(true, new DriverEntityValue(error.UserMessage))); // Return error result with message
		}  
	}
}
public class ContainerRelayWrapperCommand : CommandInstance
{
	private readonly string _commandKey;

	static void LogDebug(string message)
	{
		MyLogger.LogDebug("C.Container", message);
	}
	
	/// <summary>
	/// The command key doubles as the command id, and no argument names are declared, so Execute
	/// takes everything it needs from the mapping stored under that key.
	/// </summary>
	public ContainerRelayWrapperCommand(string commandKey)
		: base(
			commandKey,
			new DriverEntityCommandDefinition(
				new Dictionary<string, DriverEntityParameterDefinition>(), null,
				description: $"Executes mapped container command '{commandKey}'",
				new DriverEntityLocalizedString($"Relay: {commandKey}", null)),
			new DriverEntityCommandMetadata(false, true), null)
	{
		_commandKey = commandKey;
	}
	
	public override void Execute(
		object instance,
		IDictionary<string, DriverEntityValue> args,
		EntityTypeLookup typeLookup,
		Action<DriverEntityCommandResult> resultCallback)
	{
		try
		{
			LogDebug($"🔥 EXECUTE CALLED for '{_commandKey}'");

			if (instance is EntityContainer container)
			{
				LogDebug($"Executing wrapper command for key: {_commandKey}");
				// Completed is reported whenever ExecuteContainerCommand returns, including when
				// no mapping or device is found, because those cases are only logged there.
				ExecuteContainerCommand(container, container.ControllerId, _commandKey);
				resultCallback(DriverEntityCommandResult.Completed);
			}
			else
			{
				resultCallback(new DriverEntityCommandResult(true,
					new DriverEntityValue("Invalid container instance")));
			}
		}
		catch (Exception ex)
		{
			// Any exception raised on the way to the callback becomes an error result carrying the
			// exception message.
			LogDebug($"[ERROR] Exception during command execution: {ex.Message}");
			resultCallback(new DriverEntityCommandResult(true,
				new DriverEntityValue($"Exception: {ex.Message}")));
		}
	}
	
	
	
	public void ExecuteContainerCommand(EntityContainer Instance,string containerId, string commandKey)
	{
    
    LogDebug($"[INFO] Container '{containerId}' received command key: '{commandKey}'");

    // A mapping counts only if it exists under the key and belongs to this container; a key mapped
    // for container B but run on container A is logged and dropped.
    if (!Instance._CommandMap.TryGetValue(commandKey, out var mapping) || mapping.ContainerId != containerId)
    {
	    LogDebug($"[ERROR] No valid command mapping found for key '{commandKey}' in container '{containerId}'");
	    return;
    }
    
    


    var deviceId   = mapping.DeviceId;
    var deviceType = mapping.DeviceType;
    var method     = mapping.CommandName;

    LogDebug($"[INFO] Mapping resolved → DeviceId: '{deviceId}', Command: '{method}', Type: '{deviceType}'");

    // The device is typed dynamic, so ExecuteCommandById is bound at runtime; deviceType appears
    // only in log text.
    dynamic device =  EntityWindowCovering.GetDevice(deviceId);
    

    if (device == null)
    {
        LogDebug($"[ERROR] Device not found for type '{deviceType}' and ID '{deviceId}'");
        return;
    }

    try
    {
        LogDebug($"[ACTION] Invoking '{method}' on device '{deviceId}'");
       device.ExecuteCommandById(deviceId, method);
        LogDebug($"[SUCCESS] Command executed.");
    }
    catch (Exception ex)
    {
        // Any failure of the invocation, including a runtime binding failure, is logged and
        // swallowed here, so the caller sees a normal return.
        LogDebug($"[ERROR] Execution of '{method}' on '{deviceId}' failed: {ex.Message}");
    }
	}


	
} 

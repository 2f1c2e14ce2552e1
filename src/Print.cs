/*
 * Checks values arriving for single device attributes and, when a value passes, stores it in the
 * attribute. Each class overrides UpdateValue from DeviceAttribute and follows the same path:
 * convert or pattern-match the input, check it against a range or a fixed set of strings, then
 * call ResetValue and NewValue.Add in that order. Rejected input never reaches ResetValue or
 * NewValue; it only produces a debug line. Numeric attributes use the inherited TryConvertToFloat,
 * while the list and dictionary attributes accept both Newtonsoft JSON tokens and plain
 * collections. AttributeClusterMapping stands apart as a static lookup that turns numeric cluster
 * and attribute IDs into display labels.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;

namespace VELLERA
{
/// <summary>
/// Accepts 0 to 100 inclusive, so 100 is stored and 100.5 is logged as an error.
/// </summary>
public class SaturationAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        // The && short-circuits, so a failed conversion skips the range test and goes straight to
        // the error branch.
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 100)
        {
            // ResetValue is reached only after validation has passed, so a rejected value leaves
            // the current contents of NewValue untouched.
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            // GetType is called through ?., so a null input logs an empty type instead of
            // throwing, and the interpolated value also prints empty for null.
            LogDebug($"[ERROR][SaturationAttribute] Expected a float between 0 and 100 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}
/// <summary>
/// Range is 0 to 360 inclusive; both 0 and 360 are accepted.
/// </summary>
public class HueAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 360)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][HueAttribute] Expected a float between 0 and 360 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}
/// <summary>
/// The three colour temperature classes share one bound, 0 to 65535 inclusive, checked on the
/// converted float, so a fractional value such as 2700.5 is stored as it is.
/// </summary>
public class ColorTemperatureMin : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 65535)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][ColorTemperatureMin] Expected a float between 0 and 65535 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}

public class ColorTemperatureMax : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 65535)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][ColorTemperatureMax] Expected a float between 0 and 65535 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}

public class ColorTemperatureKelvin : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 65535)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][ColorTemperatureKelvin] Expected a float between 0 and 65535 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}


/// <summary>
/// The four lift and tilt percent classes each accept 0 to 100 inclusive, using the same checks as
/// SaturationAttribute.
/// </summary>
public class TargetPositionLiftPercentAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 100)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][TargetPositionLiftPercentAttribute] Expected a float between 0 and 100 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}


public class CurrentPositionLiftPercentAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 100)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][CurrentPositionLiftPercentAttribute] Expected a float between 0 and 100 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}


public class TargetPositionTiltPercentAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 100)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][TargetPositionTiltPercentAttribute] Expected a float between 0 and 100 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}


/// <summary>
/// Same check as TargetPositionTiltPercentAttribute; the target and current classes differ only in
/// their log tag.
/// </summary>
public class CurrentPositionTiltPercentAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 100)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][CurrentPositionTiltPercentAttribute] Expected a float between 0 and 100 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}


/// <summary>
/// Has a lower bound only, so any non-negative float is stored, however large.
/// </summary>
public class LuxAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        // A failed conversion and a negative value go to separate branches but log the same
        // message, so the log alone does not show which check failed.
        if (TryConvertToFloat(newValue, out float parsedValue))
        {
            if (parsedValue >= 0)
            {
                ResetValue();
                NewValue.Add(parsedValue);
            }
            else
            {
                LogDebug($"[ERROR][LuxAttribute] Expected a non-negative float but received {newValue?.GetType()}. value :{newValue}");
            }
        }
        else
        {
            LogDebug($"[ERROR][LuxAttribute] Expected a non-negative float but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}

/// <summary>
/// Accepts 0 to 100 inclusive, so 0 and 100 both pass.
/// </summary>
public class HumidityAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue) && parsedValue >= 0 && parsedValue <= 100)
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][HumidityAttribute] Expected a float between 0 and 100 but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}

/// <summary>
/// The four absolute setpoint classes apply no range check: any value TryConvertToFloat accepts is
/// stored, negative ones included.
/// </summary>
public class AbsoluteMinHeatSetpointAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue))
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][AbsoluteMinHeatSetpointAttribute] Expected a float but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}

public class AbsoluteMaxHeatSetpointAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue))
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][AbsoluteMaxHeatSetpointAttribute] Expected a float but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}

public class AbsoluteMinCoolSetpointAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue))
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][AbsoluteMinCoolSetpointAttribute] Expected a float but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}

public class AbsoluteMaxCoolSetpointAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        float parsedValue;
        if (TryConvertToFloat(newValue, out parsedValue))
        {
            ResetValue();
            NewValue.Add(parsedValue);
        }
        else
        {
            LogDebug($"[ERROR][AbsoluteMaxCoolSetpointAttribute] Expected a float but received {newValue?.GetType()}. value :{newValue}");
        }
    }
}



/// <summary>
/// Accepts a list in which every entry is one of off, auto, heat, cool, fan or dry; matching is
/// exact and case-sensitive, so "Heat" is rejected.
/// </summary>
public class SupportedSystemModesAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        try
        {
            // A JArray is tested first because it enumerates JToken items and would not match the
            // IEnumerable<string> pattern below.
            if (newValue is JArray jArray) // 📌 Ensure newValue is a JArray
            {
                // Any exception thrown while converting the array is handled by the catch block at
                // the end.
                var modes = jArray.ToObject<List<string>>(); // 📌 Convert JArray to List<string>

                // All returns true for an empty sequence, so an empty array is accepted and stored
                // as an empty list. A null entry fails Contains and rejects the whole array. For
                // example, ["off","heat"] passes and ["off","boost"] is rejected.
                if (modes != null && modes.All(mode => new[] { "off", "auto", "heat", "cool", "fan", "dry" }.Contains(mode)))
                {
                    ResetValue();
                    // ToList stores a new list, so later changes to the parsed list do not reach
                    // the stored value.
                    NewValue.Add(modes.ToList()); // 📌 Ensure format consistency
                }
                else
                {
                    LogDebug($"[ERROR][SupportedSystemModesAttribute] Invalid system modes in {jArray}.");
                }
            }
            else if (newValue is IEnumerable<string> stringList && stringList.All(mode => new[] { "off", "auto", "heat", "cool", "fan", "dry" }.Contains(mode)))
            {
                ResetValue();
                NewValue.Add(stringList.ToList()); // 📌 Ensure format consistency
                // Only this branch logs a success line; the JArray branch stores its value
                // silently.
                LogDebug("[SUCCESS][SupportedSystemModesAttribute] Supported modes updated successfully.");
            }
            else
            {
                // This branch is reached for null, for a single string (which is
                // IEnumerable<char>, not IEnumerable<string>), and for a list holding any unknown
                // mode.
                LogDebug($"[ERROR][SupportedSystemModesAttribute] Expected a list of valid system modes but received {newValue?.GetType()}.");
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the stored value stays as it was.
            LogDebug($"[ERROR][SupportedSystemModesAttribute] Exception while updating value: {ex.Message}");
        }
    }
}

/// <summary>
/// Uses the same checks and mode set as SupportedSystemModesAttribute, with its own log tag. The
/// allowed modes are written out separately in each of the three mode classes.
/// </summary>
public class CurrentlyAvailableSystemModes : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        try
        {
            if (newValue is JArray jArray) // 📌 Ensure newValue is a JArray
            {
                var modes = jArray.ToObject<List<string>>(); // 📌 Convert JArray to List<string>

                if (modes != null && modes.All(mode => new[] { "off", "auto", "heat", "cool", "fan", "dry" }.Contains(mode)))
                {
                    ResetValue();
                    NewValue.Add(modes.ToList()); // 📌 Ensure format consistency
                }
                else
                {
                    LogDebug($"[ERROR][CurrentlyAvailableSystemModes] Invalid system modes in {jArray}.");
                }
            }
            else if (newValue is IEnumerable<string> stringList && stringList.All(mode => new[] { "off", "auto", "heat", "cool", "fan", "dry" }.Contains(mode)))
            {
                ResetValue();
                NewValue.Add(stringList.ToList()); // 📌 Ensure format consistency
                LogDebug("[SUCCESS][CurrentlyAvailableSystemModes] Supported modes updated successfully.");
            }
            else
            {
                LogDebug($"[ERROR][CurrentlyAvailableSystemModes] Expected a list of valid system modes but received {newValue?.GetType()}.");
            }
        }
        catch (Exception ex)
        {
            LogDebug($"[ERROR][CurrentlyAvailableSystemModes] Exception while updating value: {ex.Message}");
        }
    }
}

/// <summary>
/// Takes a single mode string instead of a list and checks it against the same six values,
/// case-sensitive.
/// </summary>
public class SystemModeAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        if (newValue is string stringValue && new[] { "off", "auto", "heat", "cool", "fan", "dry" }.Contains(stringValue))
        {
            ResetValue();
            NewValue.Add(stringValue);
        }
        else
        {
            // Unlike most other error lines, this message reports only the type and not the
            // rejected value.
            LogDebug($"[ERROR][SystemModeAttribute] Expected one of: 'off', 'auto', 'heat', 'cool', 'fan', 'dry' but received {newValue?.GetType()}.");
        }
    }
}

/// <summary>
/// Only the exact strings "hs" and "ct" are accepted; "HS" or "xy" are rejected.
/// </summary>
public class ColorModeAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        if (newValue is string stringValue && (stringValue == "hs" || stringValue == "ct"))
        {
            ResetValue();
            NewValue.Add(stringValue);
        }
        else
        {
            LogDebug($"[ERROR][ColorModeAttribute] Expected 'hs' or 'ct' but received {newValue?.GetType()}. value :{newValue}");
        }
    }
} 

/// <summary>
/// Expects a status dictionary with required global and lift entries and an optional tilt entry,
/// each holding not_moving, opening or closing.
/// </summary>
public class OperationalStatusAttribute : DeviceAttribute
{
    public override void UpdateValue(object newValue)
    {
        // 📌 Handle `JObject` input and convert it
        if (newValue is JObject jsonObject)
        {
            // A JObject becomes a Dictionary<string, string>. That type does not match
            // IDictionary<string, object>, so the next conversion step is skipped for it. This
            // conversion sits outside any try block, so an exception from ToObject reaches the
            // caller.
            newValue = jsonObject.ToObject<Dictionary<string, string>>();
        }

        // 📌 Convert IDictionary<string, object> → IDictionary<string, string>
        if (newValue is IDictionary<string, object> originalDict)
        {
            try
            {
                // Non-string values are turned into strings with ToString, while null values stay
                // null so the tilt check below can accept them.
                newValue = originalDict.ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString());
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][OperationalStatusAttribute] Failed to convert object dictionary to string dictionary: {ex.Message}");
                // Returning here keeps a failed conversion away from both the validation and the
                // stored value.
                return;
            }
        }

        // 📌 Validate key-value pairs
        if (newValue is IDictionary<string, string> dictionary &&
            dictionary.TryGetValue("global", out var global) && new[] { "not_moving", "opening", "closing" }.Contains(global) &&
            dictionary.TryGetValue("lift", out var lift) && new[] { "not_moving", "opening", "closing" }.Contains(lift) &&
            (!dictionary.ContainsKey("tilt") || (dictionary.TryGetValue("tilt", out var tilt) && (tilt == null || new[] { "not_moving", "opening", "closing" }.Contains(tilt)))))
        {
            // Every key is copied, including any beyond global, lift and tilt, and the copy
            // detaches the stored dictionary from the input. For example,
            // {"global":"opening","lift":"opening"} passes without tilt, and adding "tilt":null
            // still passes, but "tilt":"stopped" or a null global is rejected.
            var operationalStatusValue = dictionary.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            ResetValue();
            NewValue.Add(operationalStatusValue);
        }
        else
        {
            // This branch is also reached for dictionaries with other value types, such as
            // Dictionary<string, int>, because they match neither conversion pattern.
            LogDebug($"[ERROR][OperationalStatusAttribute] Expected a dictionary with specific keys but received {newValue?.GetType()}. Value: {newValue}");
        }
    }
}

/// <summary>
/// Turns numeric IDs into labels of the form "(hex - decimal)" for logging; only IDs listed in the
/// static constructor get a label.
/// </summary>
public class AttributeClusterMapping
{
    /// <summary>
    /// Both tables are filled once by the static constructor and are only read afterwards.
    /// </summary>
    private static readonly Dictionary<int, string> ClusterIdMapping;
    private static readonly Dictionary<int, string> AttributeIdMapping;

    private static void LogDebug(string message)
    {
        MyLogger.LogDebug("AttributeClusterMapping", message);
    }

    /// <summary>
    /// Runs once, before the class is first used.
    /// </summary>
    static AttributeClusterMapping()
    {
        try
        {
            // 📌 Cluster ID Mapping → (ID - Decimal)
            ClusterIdMapping = new Dictionary<int, string>()
            {
                { 0x0001, "(0001 - 1)" },
                { 0x0006, "(0006 - 6)" },
                { 0x0008, "(0008 - 8)" },
                { 0x003B, "(003B - 59)" },
                { 0x0045, "(0045 - 69)" },
                { 0x0101, "(0101 - 257)" },
                { 0x0102, "(0102 - 258)" },
                { 0x0201, "(0201 - 513)" },
                { 0x0202, "(0202 - 514)" },
                { 0x0300, "(0300 - 768)" },
                { 0x0400, "(0400 - 1024)" },
                { 0x0402, "(0402 - 1026)" },
                { 0x0405, "(0405 - 1029)" },
                { 0x0406, "(0406 - 1030)" },
                { 0xFC00, "(FC00 - 64512)" },
                { 0xFC01, "(FC01 - 64513)" }
            };

            // 📌 Attribute ID Mapping → (ID - Decimal)
            AttributeIdMapping = new Dictionary<int, string>()
            {
                { 0x0000, "(0000 - 0)" },
                { 0x0001, "(0001 - 1)" },
                { 0x0002, "(0002 - 2)" },
                { 0x001C, "(001C - 28)" },
                { 0x3F00, "(3F00 - 16128)" },
                { 0x3F01, "(3F01 - 16129)" },
                { 0x3F02, "(3F02 - 16130)" },
                { 0x3F03, "(3F03 - 16131)" },
                { 0x3F04, "(3F04 - 16132)" },
                { 0x3F05, "(3F05 - 16133)" },
                { 0x3F06, "(3F06 - 16134)" },
                { 0x3F07, "(3F07 - 16135)" },
                { 0x3F08, "(3F08 - 16136)" },
                { 0x3F09, "(3F09 - 16137)" },
                { 0x3F0A, "(3F0A - 16138)" },
                { 0x3F0B, "(3F0B - 16139)" },
                { 0xF001, "(F001 - 61441)" },
                { 0xF002, "(F002 - 61442)" },
                { 0xF003, "(F003 - 61443)" },
                { 0xF004, "(F004 - 61444)" },
                { 0xF005, "(F005 - 61445)" },
                { 0xF006, "(F006 - 61446)" },
                { 0xF007, "(F007 - 61447)" },
                { 0xF008, "(F008 - 61448)" },
                { 0xFFF9, "(FFF9 - 65529)" },
                { 0xFFFB, "(FFFB - 65531)" }
            };
        }
        catch (Exception ex)
        {
            LogDebug($"[ERROR] Initializing: {ex.Message}");
            // Rethrowing from a static constructor makes the runtime raise a
            // TypeInitializationException, and every later use of the class throws as well.
            throw;
        }
    }

    public static string GetClusterName(int clusterId)
    {
        // An unknown ID gives an error label with the ID in unpadded uppercase hex. For example,
        // 0x0006 gives "(0006 - 6)", while 1280 gives "[ERROR] Unknown Cluster (500)".
        return ClusterIdMapping.TryGetValue(clusterId, out var name) ? name : $"[ERROR] Unknown Cluster ({clusterId:X})";
    }

    public static string GetAttributeName(int attributeId)
    {
        // Attribute IDs use the same lookup: 0x001C gives "(001C - 28)", and an unlisted 0x1234
        // gives "[ERROR] Unknown Attribute (1234)".
        return AttributeIdMapping.TryGetValue(attributeId, out var name) ? name : $"[ERROR] Unknown Attribute ({attributeId:X})";
    }
}
}

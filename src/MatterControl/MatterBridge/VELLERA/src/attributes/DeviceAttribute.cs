/*
 * Validates raw attribute values (booleans, numbers, strings or JSON arrays) and stores them in a
 * normalized, typed form. Each concrete subclass implements UpdateValue as a check, usually one of
 * the shared base converters followed by a range or allowed-set test. On success, UpdateValue
 * calls ResetValue and then adds the single converted value, so NewValue holds exactly one element
 * afterwards. When a subclass rejects a value, it logs a debug message and leaves the previous
 * contents of NewValue unchanged. Two subclasses carry their own private converters for long and
 * decimal, and IsMetadataAttribute is a static ID test separate from value handling.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    /// <summary>
    /// Base type for all value holders; subclasses differ only in how UpdateValue accepts and
    /// converts input.
    /// </summary>
    public abstract class DeviceAttribute
    {
        /// <summary>
        /// Holds the last accepted value as a single element. It is a list so that every subclass
        /// can clear it and add one item, including SupportedFanModesAttribute, which adds a whole
        /// List&lt;string&gt; as that one item.
        /// </summary>
        public List<object> NewValue { get; set; } = new List<object>();

        public int EndpointId { get; set; }

        public int ClusterId { get; set; }

        public int AttributeId { get; set; }

        public int StatusCode { get; set; }

        public bool CanWrite { get; set; }

        /// <summary>
        /// Implementations must call ResetValue before adding, or NewValue would keep the old
        /// element alongside the new one.
        /// </summary>
        public abstract void UpdateValue(object newValue);

        protected void ResetValue()
        {
            NewValue.Clear();
        }

        public static void LogDebug(string message) =>
            MyLogger.LogDebug("DeviceAttribute", message);


        /// <summary>
        /// Returns true for exactly the seven IDs listed and false for everything else, including
        /// 0xFFF1 through 0xFFF7, which fall inside the same numeric span but are not listed.
        /// </summary>
        public static bool IsMetadataAttribute(int attributeId)
        {
            switch (attributeId)
            {
                case 0xFFF0:
                case 0xFFF8:
                case 0xFFF9:
                case 0xFFFA:
                case 0xFFFB:
                case 0xFFFC:
                case 0xFFFD:
                    return true;
                default:
                    return false;
            }
        }
        // Method to convert object to a boolean safely
        public bool TryConvertToBool(object value, out bool result)
        {
            // Set first so that every false return leaves result as false.
            result = false;

            if (value is bool boolValue)
            {
                result = boolValue;
                return true;
            }

            if (value is int intValue)
            {
                if (intValue == 0 || intValue == 1)
                {
                    result = intValue == 1;
                    return true;
                }
                // A non-0/1 integer returns here without reaching the log call below; only
                // unlisted types such as null, short or decimal are logged.
                return false;
            }

            if (value is long longValue)
            {
                if (longValue == 0 || longValue == 1)
                {
                    result = longValue == 1;
                    return true;
                }
                return false;
            }

            if (value is uint uintValue)
            {
                if (uintValue == 0 || uintValue == 1)
                {
                    result = uintValue == 1;
                    return true;
                }
                return false;
            }

            if (value is byte byteValue)
            {
                if (byteValue == 0 || byteValue == 1)
                {
                    result = byteValue == 1;
                    return true;
                }
                return false;
            }

            if (value is float floatValue)
            {
                // The tolerance absorbs rounding from upstream float arithmetic; 0.5f falls
                // outside both windows and is rejected.
                if (Math.Abs(floatValue - 0.0f) < 0.0001f || Math.Abs(floatValue - 1.0f) < 0.0001f)
                {
                    result = Math.Abs(floatValue - 1.0f) < 0.0001f;
                    return true;
                }
                return false;
            }

            if (value is double doubleValue)
            {
                if (Math.Abs(doubleValue - 0.0) < 0.0001 || Math.Abs(doubleValue - 1.0) < 0.0001)
                {
                    result = Math.Abs(doubleValue - 1.0) < 0.0001;
                    return true;
                }
                return false;
            }

            if (value is string strValue)
            {
                if (strValue == "true" || strValue == "1")
                {
                    result = true;
                    return true;
                }
                if (strValue == "false" || strValue == "0")
                {
                    result = false;
                    return true;
                }
                return false;
            }

            // Reached for null and for any type not tested above. The message text names
            // OnOffAttribute regardless of which subclass called.
            LogDebug(string.Format("[ERROR][OnOffAttribute] Could not convert to boolean. Out of range value. Type: {0} - Value: {1}", value?.GetType(), value));

            result = false;
            return false;
        }

        // === INT CONVERSION ===
        public bool TryConvertToInt(object value, out int result)
        {
            result = 0;

            if (value is int intValue)
            {
                result = intValue;
                return true;
            }

            // The range test keeps the cast from wrapping; for example, 3000000000L is rejected
            // instead of becoming a negative int.
            if (value is long longValue && longValue >= int.MinValue && longValue <= int.MaxValue)
            {
                result = (int)longValue;
                return true;
            }

            if (value is uint uintValue && uintValue <= int.MaxValue)
            {
                result = (int)uintValue;
                return true;
            }

            if (value is byte byteValue)
            {
                result = byteValue;
                return true;
            }

            if (value is short shortValue)
            {
                result = shortValue;
                return true;
            }

            if (value is ushort ushortValue)
            {
                result = ushortValue;
                return true;
            }

            // The cast truncates toward zero, so 2.7f gives 2 and -2.7f gives -2. NaN fails both
            // comparisons and is rejected.
            if (value is float floatValue && floatValue >= int.MinValue && floatValue <= int.MaxValue)
            {
                result = (int)floatValue;
                return true;
            }

            if (value is double doubleValue && doubleValue >= int.MinValue && doubleValue <= int.MaxValue)
            {
                result = (int)doubleValue;
                return true;
            }

            if (value is decimal decimalValue && decimalValue >= int.MinValue && decimalValue <= int.MaxValue)
            {
                result = (int)decimalValue;
                return true;
            }

            if (value is string strValue)
            {
                // int.TryParse uses the current culture, and the invariant-culture double parse
                // below is the fallback for text such as "42.9", which gives 42 after truncation.
                if (int.TryParse(strValue, out int parsedInt))
                {
                    result = parsedInt;
                    return true;
                }
                if (double.TryParse(strValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedDouble) && parsedDouble >= int.MinValue && parsedDouble <= int.MaxValue)
                {
                    result = (int)parsedDouble;
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Converts to float without throwing; decimal and bool are not accepted. Integer inputs
        /// are widened implicitly, so large values lose precision: 16777217 becomes 16777216f.
        /// </summary>
        public bool TryConvertToFloat(object value, out float result)
        {
            result = 0f;

            if (value is float floatVal)
            {
                result = floatVal;
                return true;
            }

            if (value is int intVal)
            {
                result = intVal;
                return true;
            }

            if (value is long longVal && longVal >= float.MinValue && longVal <= float.MaxValue)
            {
                result = longVal;
                return true;
            }

            // A double outside float range, such as 1e39, is rejected here instead of becoming
            // infinity through the cast.
            if (value is double doubleVal && doubleVal >= float.MinValue && doubleVal <= float.MaxValue)
            {
                result = (float)doubleVal;
                return true;
            }

            if (value is uint uintVal && uintVal <= float.MaxValue)
            {
                result = uintVal;
                return true;
            }

            if (value is byte byteVal)
            {
                result = byteVal;
                return true;
            }

            if (value is short shortVal)
            {
                result = shortVal;
                return true;
            }

            if (value is ushort ushortVal)
            {
                result = ushortVal;
                return true;
            }

            // The invariant culture means "21.5" parses the same way regardless of system locale.
            if (value is string strValue && float.TryParse(strValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsedFloat))
            {
                result = parsedFloat;
                return true;
            }

            return false;
        }


    }

    /// <summary>
    /// Treats null or whitespace-only strings as a present value and stores true for them; any
    /// other input is stored unchanged.
    /// </summary>
    public class NullAttribute : DeviceAttribute
    {
        public override void UpdateValue(object newValue)
        {
            if (newValue == null || (newValue is string strValue && string.IsNullOrWhiteSpace(strValue)))
            {
                ResetValue();
                NewValue.Add(true);
            }
            else if (newValue != null)
            {
                ResetValue();
                NewValue.Add(newValue);
            }
            else
            {
                LogDebug(String.Format("[ERROR][PROTECTED] Expected Null Casting on this Att - value[{0}]", newValue));
            }
        }
    }
    /// <summary>
    /// Stores any non-null object as-is with no type check. A null input is logged and keeps the
    /// previous value.
    /// </summary>
    public class GenericDeviceAttribute : DeviceAttribute
    {
        public override void UpdateValue(object newValue)
        {
            if (newValue != null)
            {
                ResetValue();
                this.NewValue.Add(newValue);
            }
            else
            {
                LogDebug(String.Format("[ERROR] Attempted to update with a null value. value :{0}", newValue));
            }
        }
    }

    /// <summary>
    /// Stores a bool produced by TryConvertToBool, so 1, 1.0 and "1" are all stored as true.
    /// </summary>
    public class OnOffAttribute : DeviceAttribute
    {
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToBool(newValue, out bool result))
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][OnOffAttribute] Expected a boolean or 0/1 but received newValue:{0} {1}.", newValue, newValue?.GetType()));
            }
        }
    }

    /// <summary>
    /// Same boolean normalization as OnOffAttribute, with its own log tag.
    /// </summary>
    public class LockedAttribute : DeviceAttribute
    {
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToBool(newValue, out bool result))
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug($"[ERROR][LockedAttribute] Expected a boolean or 0/1 but received newValue:{newValue} {newValue?.GetType()}.");
            }
        }
    }

    /// <summary>
    /// Same boolean normalization as OnOffAttribute, with its own log tag.
    /// </summary>
    public class StateValueAttribute : DeviceAttribute
    {
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToBool(newValue, out bool result))
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][StateValueAttribute] Expected a boolean or 0/1 but received newValue:{0} {1}.", newValue, newValue?.GetType()));
            }
        }
    }

    /// <summary>
    /// Same boolean normalization as OnOffAttribute, with its own log tag.
    /// </summary>
    public class OccupancyAttribute : DeviceAttribute
    {
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToBool(newValue, out bool result))
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][OccupancyAttribute] Expected a boolean or 0/1 but received newValue:{0} {1}.", newValue, newValue?.GetType()));
            }
        }
    }

    public class LevelControlAttribute : DeviceAttribute
    {
        /// <summary>
        /// The range 0–100 is checked after conversion, so 100.9 truncates to 100 and is accepted,
        /// while "101" or -1 is rejected.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToInt(newValue, out int result) && result >= 0 && result <= 100)
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][LevelControlAttribute] Expected an integer between 0 and 100 but received {0}. value :{1}", newValue?.GetType(), newValue));
            }
        }
    }
    public class SwitchOnPercentBehavior : DeviceAttribute
    {
        /// <summary>
        /// Only 0 or 1 pass after int conversion; since fractions truncate first, 1.5 becomes 1 and
        /// is accepted.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToInt(newValue, out int result) && result >= 0 && result <= 1)
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][LevelControlAttribute] Expected an integer Either 0 or 1 but received {0}. value :{1}", newValue?.GetType(), newValue));
            }
        }
    }

    public class GenericLevelControlAttribute : DeviceAttribute
    {
        /// <summary>
        /// Accepts anything Convert.ToInt64 can handle, with no range limit beyond long, and stores
        /// the result as a long rather than an int.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToLong(newValue, out long result))
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][LevelControlAttribute] Expected a long but received {0}. value :{1}", newValue?.GetType(), newValue));
            }
        }

        /// <summary>
        /// Convert.ToInt64 rounds fractional values to the nearest even number (2.5 gives 2 and 3.5
        /// gives 4), returns 0 for null, maps true to 1, and parses strings with the current
        /// culture. Any exception it throws, such as a format or overflow error, turns into a false
        /// return.
        /// </summary>
        private bool TryConvertToLong(object value, out long result)
        {
            try
            {
                result = Convert.ToInt64(value);
                return true;
            }
            catch
            {
                result = 0;
                return false;
            }
        }
    }


    public class FanPercentAttribute : DeviceAttribute
    {
        /// <summary>
        /// Accepts integers 0–255 inclusive after TryConvertToInt, so 255 passes and 256 is
        /// rejected.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToInt(newValue, out int result) && result >= 0 && result <= 255)
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][FanPercentAttribute] Expected an integer between 0 and 100 but received {0}. value :{1}", newValue?.GetType(), newValue));
            }
        }
    }

    public class SupportedFanModesAttribute : DeviceAttribute
    {
        /// <summary>
        /// Allowed mode names; matching is exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ValidModes = new HashSet<string>
        {
            "off",
            "low",
            "medium-low",
            "medium",
            "medium-high",
            "high",
            "auto"
        };

        /// <summary>
        /// Accepts either a JSON array or any IEnumerable&lt;string&gt;. A plain string is an
        /// IEnumerable&lt;char&gt;, not an IEnumerable&lt;string&gt;, so it reaches the rejection
        /// branch.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            try
            {
                IEnumerable<string> modes = null;

                if (newValue is JArray jArray)
                {
                    // Materializing the JArray here means a conversion failure throws inside the
                    // try and is logged by the catch below.
                    modes = jArray.ToObject<List<string>>();
                }
                else if (newValue is IEnumerable<string> stringEnumerable)
                {
                    modes = stringEnumerable;
                }

                // All() is true for an empty sequence, so an empty array is accepted and stored as
                // an empty list.
                if (modes != null && modes.All(mode => ValidModes.Contains(mode)))
                {
                    ResetValue();
                    // ToList copies the sequence, so NewValue holds a List<string> that is
                    // independent of the caller's enumerable.
                    NewValue.Add(modes.ToList());
                }
                else
                {
                    LogDebug($"[ERROR][SupportedFanModesAttribute] Invalid fan modes: {newValue}");
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][SupportedFanModesAttribute] Exception: {ex.Message}");
            }
        }
    }


    public class FanModeAttribute : DeviceAttribute
    {
        /// <summary>
        /// Same names as the supported-modes set, plus "unknown", which is accepted here as a
        /// current mode.
        /// </summary>
        private static readonly HashSet<string> ValidModes = new HashSet<string>
        {   "off",
            "low",
            "medium-low",
            "medium",
            "medium-high",
            "high",
            "auto",
            "unknown"};

        /// <summary>
        /// Only an actual string from the allowed set is stored; numbers and other case variants
        /// such as "Auto" are rejected.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            if (newValue is string strValue && ValidModes.Contains(strValue))
            {
                ResetValue();
                NewValue.Add(strValue);
            }
            else
            {
                LogDebug(String.Format("[ERROR][FanModeAttribute] Invalid mode: {0}", newValue));
            }
        }
    }

    public class KNXHVACModeAttribute : DeviceAttribute
    {
        public override void UpdateValue(object newValue)
        {
            // Accepts 0–14 inclusive after int conversion; for example, 3.0 becomes 3 and passes,
            // while 15 is rejected.
            if (TryConvertToInt(newValue, out int result) && result >= 0 && result <= 14) // Allow 0 state
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][KNXHVACModeAttribute] Expected an integer between 0 and 14 but received {0}. value :{1}", newValue?.GetType(), newValue));
            }
        }
    }

    public class FloatAttribute : DeviceAttribute
    {
        /// <summary>
        /// Converts to decimal, then keeps at most four fractional digits, so 1.23456 is stored as
        /// the decimal 1.2345.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            if (TryCToDecimal(newValue, out decimal result))
            {
                result = TruncateDecimal(result, 4);
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][FloatAttribute] Expected a float-like value but received {0}. value :{1}", newValue?.GetType(), newValue));
            }
        }

        /// <summary>
        /// Conversion order matters: exact decimal first, then double and float, then an
        /// invariant-culture string parse, and finally any IConvertible. A string that fails the
        /// invariant parse is still an IConvertible, so it gets a second attempt through
        /// Convert.ToDecimal under the current culture.
        /// </summary>
        private bool TryCToDecimal(object value, out decimal result)
        {
            result = default;

            if (value == null)
                return false;

            try
            {
                if (value is decimal decimalValue)
                {
                    result = decimalValue;
                    return true;
                }

                if (value is double doubleValue)
                {
                    // Convert.ToDecimal throws for NaN, infinity and magnitudes beyond decimal
                    // range (for example, 1e30), and the catch below turns that into false.
                    result = Convert.ToDecimal(doubleValue);
                    return true;
                }

                if (value is float floatValue)
                {
                    result = Convert.ToDecimal(floatValue);
                    return true;
                }

                if (value is string strValue && decimal.TryParse(
                        strValue,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out decimal parsed))
                {
                    result = parsed;
                    return true;
                }

                // Covers the integer types and bool, where true converts to 1.
                if (value is IConvertible convertible)
                {
                    result = Convert.ToDecimal(value);
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Math.Truncate cuts toward zero, so with four places -1.23456 becomes -1.2345, not
        /// -1.2346. The factor for four places is 10000.
        /// </summary>
        private decimal TruncateDecimal(decimal value, int decimalPlaces)
        {
            decimal factor = (decimal)Math.Pow(10, decimalPlaces);
            return Math.Truncate(value * factor) / factor;
        }
    }

    public class TemperatureAttribute : DeviceAttribute
    {
        /// <summary>
        /// Stores a float from TryConvertToFloat with no range check; decimal inputs are rejected
        /// because that converter does not handle them.
        /// </summary>
        public override void UpdateValue(object newValue)
        {
            if (TryConvertToFloat(newValue, out float result))
            {
                ResetValue();
                NewValue.Add(result);
            }
            else
            {
                LogDebug(String.Format("[ERROR][TemperatureAttribute] Expected a float but received {0}. value :{1}", newValue?.GetType(), newValue));
            }
        }
    }



}

/*
 * Exposes a generic device to the entity model: a status text with a label flag, six description
 * slots each with a visibility flag, tile visibility for home and room, an online flag and an
 * extension UI definition. Every instance registers itself in a static map keyed by controller id,
 * and the public update methods resolve their target through that map. Most updates store values
 * and start a 2000 ms debounce timer, and the timer callback then pushes devicestatus,
 * labelVisible and all slot properties at once. Description text is cut at word boundaries into up
 * to six slots of at most 28 characters. The number of filled slots switches the UI XML between a
 * single and a grouped template.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    public class EntityGenericDevice : ReflectedAttributeDriverEntity
    {
        private decimal DecimalValue;
        /// <summary>
        /// Number of decimal places used by UpdateStatusDecimal, set through UpdateStatusLong with
        /// type "Places". Values outside 0..4 fall back to 2. The default of 0 shows decimals as
        /// whole numbers until it is set.
        /// </summary>
        private long FloatPlaces;
        private long LongValue;

        private readonly IDriverLogger _driverLogger;
        private readonly IComponentLogger _componentLogger;

        private string DriverId { get; set; } = string.Empty;
        /// <summary>
        /// One-shot debounce timer. It is null while no push is pending, is created or restarted by
        /// FeedbackLimiter, and is disposed and nulled by FeedbackObject and Dispose.
        /// </summary>
        private System.Threading.Timer? _RateLimitFeedback;
        private const int FeedbackDelay = 2000;

        private bool BoolState { get; set; } = false;
        private string ValueUnit { get; set; } = string.Empty;
        /// <summary>
        /// OnText and OffText are only read by UpdateStatusBool when it picks the status text.
        /// Setting them does not change the status that is already shown.
        /// </summary>
        private string OnText { get; set; } = string.Empty;
        private string OffText { get; set; } = string.Empty;
        private string _uiDefinitionPath;
        /// <summary>
        /// Records which template is applied, so UpdateGenericXmlLayoutMode only rebuilds the XML
        /// when the mode flips. It starts false to match the single template applied by the
        /// constructor.
        /// </summary>
        private bool _usingGroupedGenericXml = false;
        /// <summary>
        /// Together these limit displayed description text to 6 × 28 = 168 characters.
        /// SplitTextIntoChunks drops any text beyond the last slot.
        /// </summary>
        private const int DiscChunkSize = 28;
        private const int DiscChunkCount = 6;

        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.GenericDevice", message);
        }

        /// <summary>
        /// Shared by all instances and keyed by controller id. Update methods act on whichever
        /// instance is stored here for the id they are given, which need not be the instance they
        /// were called on.
        /// </summary>
        private static readonly ConcurrentDictionary<string, EntityGenericDevice> Devices = new();

        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        /// <summary>
        /// A second registration under the same id disposes the earlier instance before the new one
        /// is stored, so only the newest instance stays reachable by id.
        /// </summary>
        public static void RegisterDevice(string deviceId, EntityGenericDevice device)
        {
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }

            Devices[deviceId] = device;
        }

        /// <summary>
        /// Returns null for an unknown id. Every caller in this class checks for that and then does
        /// nothing, sometimes logging an error.
        /// </summary>
        public static EntityGenericDevice GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// Returns a copied snapshot, so later registrations or removals do not change a list that
        /// was already returned.
        /// </summary>
        public static IReadOnlyCollection<EntityGenericDevice> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Cancels any pending feedback push first. Errors from disposing the timer are swallowed
        /// so that removal from the registry and the log line still run.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (_RateLimitFeedback != null)
                {
                    _RateLimitFeedback.Dispose();
                    _RateLimitFeedback = null;
                }
            }
            catch
            {
            }

            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug("[DISPOSED] EntityGenericDevice for " + ControllerId);
        }

        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Targets the device registered for controllerId, not necessarily this instance. It does
        /// nothing when no device is registered under that id.
        /// </summary>
        public void ChangeStatus(string controllerId, bool Online)
        {
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }

        /// <summary>
        /// Visibility is read from Settings first (room defaults to true, home to false when unset)
        /// because the UI definition is built from it. The XML is then persisted, and its path
        /// backs the uiDefinition property. The device is registered before the first notifications
        /// are sent. Any failure is logged and rethrown, so a half-built instance is never
        /// returned.
        /// </summary>
        public EntityGenericDevice(string controllerId, string driverId) : base(controllerId)
        {
            try
            {
                DriverId = driverId;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;

                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    BaseXML.GenericDeviceXMLSingle,
                    VisibleInHome,
                    VisibleInRoom);

                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", nameof(EntityGenericDevice));

                _uiDefinitionPath = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityGenericDevice",
                    controllerId,
                    ExtensionUiDefinition,
                    nameof(EntityGenericDevice));

                var uiDefinitionProperty = new UiDefinitionProperty(_uiDefinitionPath, _componentLogger);
                AddProperty(uiDefinitionProperty, "extension:uiDefinition", uiDefinitionProperty);

                var doCommand = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:doCommand", doCommand);

                var setPropertyValue = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);
                AddCommand(this, "extension:setPropertyValue", setPropertyValue);

                RegisterDevice(controllerId, this);
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] {DriverId} EntityGenericDevice in constructor: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reapplies the current visibility flags to the definition already in use, single or
        /// grouped. It then rewrites the stored XML and notifies. On failure it only logs, and
        /// fields assigned before the exception keep their new values.
        /// </summary>
        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(
                    ExtensionUiDefinition,
                    VisibleInHome,
                    VisibleInRoom);

                _uiDefinitionPath = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityGenericDevice",
                    ControllerId,
                    ExtensionUiDefinition,
                    nameof(EntityGenericDevice));

                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug($"[UIXML][TILE][REFRESH] ControllerId=[{ControllerId}], " +
                         $"Home=[{VisibleInHome}], Room=[{VisibleInRoom}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][TILE] ControllerId=[{ControllerId}], Error=[{ex.Message}]");
            }
        }

        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        /// <summary>
        /// Only acts when deviceId matches this instance's ControllerId ordinally, and it rereads
        /// the value from Settings. The property notification is always sent, but the XML is
        /// rebuilt only on a real change. For example, if the value was true and Settings returns
        /// null, it stays true and nothing is rebuilt.
        /// </summary>
        public void SetTileRoomVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool Changed = VisibleInRoom;
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(VisibleInRoom));
                if (Changed != VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }

            }
        }

        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool Changed = VisibleInHome;
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                NotifyPropertyChanged("visibleInHome", new DriverEntityValue(VisibleInHome));
                if (Changed != VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        [EntityProperty(Id = "dynamicLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "";

        /// <summary>
        /// Sets the label on the registered device and notifies at once, without going through the
        /// debounce timer.
        /// </summary>
        public void UpdateStatusTitle(string deviceId, string statusTitle)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabel = statusTitle;
                LogDebug("[UPDATE] dynamicLabel updated to: " + device.DynamicLabel);
                device.NotifyPropertyChanged("dynamicLabel", new DriverEntityValue(device.DynamicLabel));
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }

        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        [EntityProperty(Id = "labelVisible")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool LabelVisible { get; private set; } = true;

        [EntityProperty(Id = "discStatus1")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DiscStatus1 { get; private set; } = "";

        [EntityProperty(Id = "discVisible1")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool DiscVisible1 { get; private set; } = false;

        [EntityProperty(Id = "discStatus2")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DiscStatus2 { get; private set; } = "";

        [EntityProperty(Id = "discVisible2")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool DiscVisible2 { get; private set; } = false;

        [EntityProperty(Id = "discStatus3")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DiscStatus3 { get; private set; } = "";

        [EntityProperty(Id = "discVisible3")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool DiscVisible3 { get; private set; } = false;

        [EntityProperty(Id = "discStatus4")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DiscStatus4 { get; private set; } = "";

        [EntityProperty(Id = "discVisible4")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool DiscVisible4 { get; private set; } = false;

        [EntityProperty(Id = "discStatus5")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DiscStatus5 { get; private set; } = "";

        [EntityProperty(Id = "discVisible5")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool DiscVisible5 { get; private set; } = false;

        [EntityProperty(Id = "discStatus6")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DiscStatus6 { get; private set; } = "";

        [EntityProperty(Id = "discVisible6")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool DiscVisible6 { get; private set; } = false;

        /// <summary>
        /// Briefly shows "Checking Value", then after one second re-sends the stored DeviceStatus,
        /// which the command never changes. The second notification runs as a task continuation,
        /// off the calling thread.
        /// </summary>
        [EntityCommand(Id = "Pulse1")]
        public void Pulse1Command()
        {
            NotifyPropertyChanged("devicestatus", new DriverEntityValue("Checking Value"));
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith((_) => NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus)));
        }

        /// <summary>
        /// Only slot 1 shows the checking message. After one second all six stored slot texts are
        /// re-sent, restoring slot 1.
        /// </summary>
        [EntityCommand(Id = "Pulse2")]
        public void Pulse2Command()
        {
            const string checkingMessage = "Checking Description";
            NotifyPropertyChanged("discStatus1", new DriverEntityValue(checkingMessage));

            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith((_) =>
            {
                NotifyPropertyChanged("discStatus1", new DriverEntityValue(DiscStatus1));
                NotifyPropertyChanged("discStatus2", new DriverEntityValue(DiscStatus2));
                NotifyPropertyChanged("discStatus3", new DriverEntityValue(DiscStatus3));
                NotifyPropertyChanged("discStatus4", new DriverEntityValue(DiscStatus4));
                NotifyPropertyChanged("discStatus5", new DriverEntityValue(DiscStatus5));
                NotifyPropertyChanged("discStatus6", new DriverEntityValue(DiscStatus6));
            });
        }

        /// <summary>
        /// Picks OnText or OffText as they are stored now, so those texts must be set before the
        /// bool arrives to be shown. devicestatus is notified immediately and again when the
        /// debounce fires.
        /// </summary>
        public void UpdateStatusBool(string deviceId, bool boolValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.BoolState = boolValue;
                LogDebug($"[UPDATE] BoolValue updated to: {device.BoolState}");
                if (device.BoolState == true)
                {
                    device.DeviceStatus = device.OnText;
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                }
                else
                {
                    device.DeviceStatus = device.OffText;
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                }
                FeedbackLimiter();
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }

        /// <summary>
        /// Reads this instance's slot flags: more than one visible slot selects the grouped
        /// template, and zero or one selects the single template. For example, 40 characters of
        /// text fill two slots and switch to grouped, and a later 10-character text fills one slot
        /// and switches back. The rebuild starts from the fresh template and reapplies the current
        /// visibility flags.
        /// </summary>
        private void UpdateGenericXmlLayoutMode()
        {
            try
            {
                int populatedButtons = 0;
                if (DiscVisible1) populatedButtons++;
                if (DiscVisible2) populatedButtons++;
                if (DiscVisible3) populatedButtons++;
                if (DiscVisible4) populatedButtons++;
                if (DiscVisible5) populatedButtons++;
                if (DiscVisible6) populatedButtons++;

                bool shouldUseGrouped = populatedButtons > 1;
                if (_usingGroupedGenericXml == shouldUseGrouped)
                {
                    return;
                }

                _usingGroupedGenericXml = shouldUseGrouped;
                string uiTemplate = shouldUseGrouped
                    ? BaseXML.GenericDeviceXMLGrouped
                    : BaseXML.GenericDeviceXMLSingle;

                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(uiTemplate, VisibleInHome, VisibleInRoom);

                _uiDefinitionPath = SharedUiXmlManager.EnsureDeviceXmlCurrent(
                    "EntityGenericDevice",
                    ControllerId,
                    ExtensionUiDefinition,
                    nameof(EntityGenericDevice));

                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug($"[UIXML][GENERIC] ControllerId=[{ControllerId}] " +
                         $"DescriptionButtons=[{populatedButtons}], " +
                         $"Grouped=[{shouldUseGrouped}]");
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR][UIXML][GENERIC] Failed to update XML layout mode: {ex.Message}");
            }
        }

        /// <summary>
        /// Null text is treated as empty, which clears all six slots and hides them. A slot is
        /// visible exactly when its text is not whitespace. All twelve properties are notified at
        /// once, before the debounced push repeats them.
        /// </summary>
        private void UpdateDiscStatusParts(string textValue)
        {
            string displaySafe = textValue ?? string.Empty;
            string[] chunks = SplitTextIntoChunks(displaySafe, DiscChunkSize, DiscChunkCount);

            DiscStatus1 = chunks[0];
            DiscStatus2 = chunks[1];
            DiscStatus3 = chunks[2];
            DiscStatus4 = chunks[3];
            DiscStatus5 = chunks[4];
            DiscStatus6 = chunks[5];

            DiscVisible1 = !string.IsNullOrWhiteSpace(DiscStatus1);
            DiscVisible2 = !string.IsNullOrWhiteSpace(DiscStatus2);
            DiscVisible3 = !string.IsNullOrWhiteSpace(DiscStatus3);
            DiscVisible4 = !string.IsNullOrWhiteSpace(DiscStatus4);
            DiscVisible5 = !string.IsNullOrWhiteSpace(DiscStatus5);
            DiscVisible6 = !string.IsNullOrWhiteSpace(DiscStatus6);

            NotifyPropertyChanged("discStatus1", new DriverEntityValue(DiscStatus1));
            NotifyPropertyChanged("discVisible1", new DriverEntityValue(DiscVisible1));
            NotifyPropertyChanged("discStatus2", new DriverEntityValue(DiscStatus2));
            NotifyPropertyChanged("discVisible2", new DriverEntityValue(DiscVisible2));
            NotifyPropertyChanged("discStatus3", new DriverEntityValue(DiscStatus3));
            NotifyPropertyChanged("discVisible3", new DriverEntityValue(DiscVisible3));
            NotifyPropertyChanged("discStatus4", new DriverEntityValue(DiscStatus4));
            NotifyPropertyChanged("discVisible4", new DriverEntityValue(DiscVisible4));
            NotifyPropertyChanged("discStatus5", new DriverEntityValue(DiscStatus5));
            NotifyPropertyChanged("discVisible5", new DriverEntityValue(DiscVisible5));
            NotifyPropertyChanged("discStatus6", new DriverEntityValue(DiscStatus6));
            NotifyPropertyChanged("discVisible6", new DriverEntityValue(DiscVisible6));
        }

        /// <summary>
        /// Returns exactly maxChunks strings, with unused slots left empty. Each pass cuts at the
        /// last space at or before index chunkSize, or hard-cuts at chunkSize when no usable space
        /// exists. For example, "The quick brown fox jumps over the lazy dog" (43 chars) finds its
        /// space at index 25. That gives "The quick brown fox jumps", leaving "over the lazy dog"
        /// for slot 2.
        /// </summary>
        private static string[] SplitTextIntoChunks(string text, int chunkSize, int maxChunks)
        {
            string[] chunks = new string[maxChunks];
            for (int i = 0; i < maxChunks; i++)
            {
                chunks[i] = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return chunks;
            }

            string remaining = text.Trim();
            // The loop stops once the text is used up or every slot is filled. Any remainder after
            // the last slot is discarded.
            for (int i = 0; i < maxChunks && remaining.Length > 0; i++)
            {
                if (remaining.Length <= chunkSize)
                {
                    chunks[i] = remaining.Trim();
                    break;
                }

                // Remaining is longer than chunkSize here, so the search starts at index
                // chunkSize. A space exactly at index 28 therefore still yields a full
                // 28-character chunk.
                int splitIndex = remaining.LastIndexOf(' ', Math.Min(chunkSize, remaining.Length - 1));
                // A result of -1 means the text has no space in range, and 0 cannot separate
                // anything. Both force a hard cut, so a 40-letter word becomes 28 + 12 characters.
                if (splitIndex <= 0)
                {
                    splitIndex = Math.Min(chunkSize, remaining.Length);
                }

                chunks[i] = remaining.Substring(0, splitIndex).Trim();
                remaining = remaining.Substring(splitIndex).Trim();
            }

            return chunks;
        }

        /// <summary>
        /// Dispatches on exact, case-sensitive type names. OffText, OnText and Unit are only stored
        /// and take effect on the next bool, decimal or integer update. ValueText replaces the
        /// status directly, and Disc refills the slots. An unrecognised type changes nothing but
        /// still runs the layout check on this instance.
        /// </summary>
        public void UpdateStatusText(string deviceId, string type, string textValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                if (type == "OffText")
                {
                    device.OffText = textValue;
                    FeedbackLimiter();
                }
                else if (type == "OnText")
                {
                    device.OnText = textValue;
                    FeedbackLimiter();
                }
                else if (type == "Unit")
                {
                    device.ValueUnit = textValue;
                    FeedbackLimiter();
                }
                else if (type == "ValueText")
                {
                    device.DeviceStatus = textValue;

                    if (!string.IsNullOrWhiteSpace(textValue))
                    {
                        device.LabelVisible = true;
                    }
                    else
                    {
                        device.LabelVisible = false;
                    }

                    // Sent at once for ValueText. FeedbackObject later recomputes the flag from
                    // DeviceStatus and sends it again.
                    device.NotifyPropertyChanged("labelVisible", new DriverEntityValue(device.LabelVisible));
                    FeedbackLimiter();
                }
                else if (type == "Disc")
                {
                    device.UpdateDiscStatusParts(textValue);
                    FeedbackLimiter();
                }

                UpdateGenericXmlLayoutMode();
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }

        /// <summary>
        /// Formats with invariant culture after truncating, not rounding. With 2 places and unit
        /// "V", 3.14159 becomes "3.14 V". With 1 place, -2.789 becomes "-2.7", since truncation
        /// goes toward zero. A places value of 7 falls back to 2. An unknown id is ignored without
        /// logging.
        /// </summary>
        public void UpdateStatusDecimal(string deviceId, decimal decimalValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DecimalValue = decimalValue;

                long decimalPlaces = (device.FloatPlaces >= 0) && (device.FloatPlaces <= 4) ? device.FloatPlaces : 2;

                decimal truncatedValue = TruncateDecimal(decimalValue, (int)decimalPlaces);
                string formattedValue = truncatedValue.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture);

                device.DeviceStatus = string.IsNullOrWhiteSpace(device.ValueUnit)
                    ? formattedValue
                    : formattedValue + " " + device.ValueUnit;

                FeedbackLimiter();
            }
        }

        /// <summary>
        /// For 0..4 places the factor is an exact power of ten. With 4 places, values above about
        /// 7.9e24 in magnitude make the decimal multiplication throw OverflowException.
        /// </summary>
        private decimal TruncateDecimal(decimal value, int decimalPlaces)
        {
            decimal factor = (decimal)Math.Pow(10, decimalPlaces);
            return Math.Truncate(value * factor) / factor;
        }

        /// <summary>
        /// "Places" only stores the precision, and the shown value is reformatted on the next
        /// decimal update. "Value Int" is formatted with the current culture and gets the unit
        /// appended when one is set. Other type names are ignored.
        /// </summary>
        public void UpdateStatusLong(string deviceId, string type, long longValue)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                if (type == "Places")
                {
                    device.FloatPlaces = longValue;
                    FeedbackLimiter();
                    return;
                }

                if (type == "Value Int")
                {
                    device.LongValue = longValue;
                    LogDebug($"[UPDATE] longValue updated to: {device.LongValue}");

                    string valueText = device.LongValue.ToString();
                    device.DeviceStatus = string.IsNullOrWhiteSpace(device.ValueUnit)
                        ? valueText
                        : valueText + " " + device.ValueUnit;

                    FeedbackLimiter();
                }
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }

        /// <summary>
        /// Each call restarts the 2000 ms countdown, so a burst produces a single push 2 s after
        /// its last call. For example, calls at 0, 500 and 1500 ms push once at 3500 ms.
        /// </summary>
        private void FeedbackLimiter()
        {
            if (_RateLimitFeedback == null)
            {
                _RateLimitFeedback = new System.Threading.Timer(FeedbackObject, null, FeedbackDelay, Timeout.Infinite);
            }
            else
            {
                _RateLimitFeedback.Change(FeedbackDelay, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a timer thread-pool thread and pushes the full visible state of the device
        /// registered under this instance's ControllerId. labelVisible is recomputed from
        /// DeviceStatus first. The timer is then disposed and nulled so the next FeedbackLimiter
        /// call creates a fresh one. Errors are only logged.
        /// </summary>
        private void FeedbackObject(object state)
        {
            try
            {
                var device = GetDevice(ControllerId);
                if (device != null)
                {
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                    if (!string.IsNullOrWhiteSpace(device.DeviceStatus))
                    {
                        device.LabelVisible = true;
                    }
                    else
                    {
                        device.LabelVisible = false;
                    }

                    device.NotifyPropertyChanged("labelVisible", new DriverEntityValue(device.LabelVisible));
                    device.NotifyPropertyChanged("discStatus1", new DriverEntityValue(device.DiscStatus1));
                    device.NotifyPropertyChanged("discVisible1", new DriverEntityValue(device.DiscVisible1));
                    device.NotifyPropertyChanged("discStatus2", new DriverEntityValue(device.DiscStatus2));
                    device.NotifyPropertyChanged("discVisible2", new DriverEntityValue(device.DiscVisible2));
                    device.NotifyPropertyChanged("discStatus3", new DriverEntityValue(device.DiscStatus3));
                    device.NotifyPropertyChanged("discVisible3", new DriverEntityValue(device.DiscVisible3));
                    device.NotifyPropertyChanged("discStatus4", new DriverEntityValue(device.DiscStatus4));
                    device.NotifyPropertyChanged("discVisible4", new DriverEntityValue(device.DiscVisible4));
                    device.NotifyPropertyChanged("discStatus5", new DriverEntityValue(device.DiscStatus5));
                    device.NotifyPropertyChanged("discVisible5", new DriverEntityValue(device.DiscVisible5));
                    device.NotifyPropertyChanged("discStatus6", new DriverEntityValue(device.DiscStatus6));
                    device.NotifyPropertyChanged("discVisible6", new DriverEntityValue(device.DiscVisible6));

                    _RateLimitFeedback?.Dispose();
                    _RateLimitFeedback = null;
                }
            }
            catch (Exception ex)
            {
                LogDebug($"[ERROR] Rate limit callback failed: {ex.Message}");
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    /// <summary>
    /// Represents a pushbutton device entity that integrates with the Crestron 
    /// </summary>
    public class EntityPushButton : ReflectedAttributeDriverEntity
    {
        // Multiple device management - concurrent collection
        private static readonly ConcurrentDictionary<string, EntityPushButton> Devices
            = new ConcurrentDictionary<string, EntityPushButton>();
        /// <summary>
        /// Used as part of the key for the per-tile visibility settings, together with the
        /// controller id.
        /// </summary>
        private string DriverId { get; set; } = string.Empty;
        private static void LogDebug(string message)
        {
            MyLogger.LogDebug("E.PushButton", message);
        }

        // PROPERTIES ----------------------------------------------------------
        #region Properties
        /// <summary>
        /// Gets or sets the current state of the device extension user interface definition.
        /// </summary>
        /// <remarks>Trigger the <c>ExtensionUiDefinitionChanged</c> event to notify that the value has
        /// changed.</remarks>
        [EntityProperty(Id = "extension:uiDefinition")]
        public string ExtensionUiDefinition { get; set; }

        /// <summary>
        /// Triggers the event that notifies listeners when the value of the UI definition property changes.
        /// </summary>
        /// <remarks>Call this method to raise the <c>ExtensionUiDefinitionChanged</c> event, typically
        /// after updating the UI definition of a device extension. This allows consumers to respond to changes in the
        /// user interface definition.</remarks>
        private void TriggerExtensionUiDefinitionChangedEvent()
        {
            // The id must match the EntityProperty Id on ExtensionUiDefinition, or the change goes
            // out under the wrong property.
            NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(ExtensionUiDefinition));
        }
        #endregion Properties

        // FACTORY -------------------------------------------------------------
        #region FACTORY

        /// <summary>
        /// Registers a device with the specified identifier, associating it with the provided <see
        /// cref="EntityPushButton"/> instance. If a device with the same identifier already exists, it is replaced and
        /// properly disposed.
        /// </summary>
        /// <param name="deviceId">The unique identifier for the device to be registered. Cannot be null or empty.</param>
        /// <param name="device">The <see cref="EntityPushButton"/> instance representing the device to register. Cannot be null.</param>
        public static void RegisterDevice(string deviceId, EntityPushButton device)
        {
            // The old instance is disposed while the registry still maps this id to it, and only
            // then is the new device stored, so the old instance's own cleanup runs before the
            // replacement is in place.
            if (Devices.TryGetValue(deviceId, out var existing))
            {
                existing.Dispose();
            }
            Devices[deviceId] = device;
        }

        /// <summary>
        /// Retrieves a push button device entity associated with the specified device identifier.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device to retrieve. Cannot be null or an empty string.</param>
        /// <returns>The <see cref="EntityPushButton"/> instance corresponding to the specified <paramref name="deviceId"/>, or
        /// <see langword="null"/> if no matching device exists.</returns>
        public static EntityPushButton GetDevice(string deviceId)
        {
            return Devices.TryGetValue(deviceId, out var device) ? device : null;
        }

        /// <summary>
        /// Removes the device with the specified <paramref name="deviceId"/> from the collection.
        /// </summary>
        /// <remarks>This method does not dispose or clean up the removed device. If the device
        /// implements <see cref="IDisposable"/>, the caller is responsible for releasing its resources after removal.
        /// </remarks>
        /// <param name="deviceId">The unique identifier of the device to remove. Cannot be null or empty.</param>
        /// <returns>true if the device was successfully removed; otherwise, false if no device with the specified identifier
        /// exists.</returns>
        public static bool RemoveDevice(string deviceId)
        {
            return Devices.TryRemove(deviceId, out _);
        }

        /// <summary>
        /// Retrieves a read-only collection of all available devices.
        /// </summary>
        /// <remarks>The returned collection is a snapshot of the current state and will not reflect any
        /// changes to the underlying device set.</remarks>
        /// <returns>An <see cref="IReadOnlyCollection{T}"/> containing all devices currently available. The collection will be
        /// empty if no devices are found.</returns>
        public static IReadOnlyCollection<EntityPushButton> GetAllDevices()
        {
            return Devices.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Releases all resources used by the <see cref="EntityPushButton"/> instance and removes it from the collection of active devices.
        /// </summary>
        public override void Dispose()
        {
            // Removal goes through the shared helper with this instance passed alongside the id,
            // rather than by id alone.
            RuntimeDeviceRegistry.RemoveIfOwned(Devices, ControllerId, this);
            LogDebug("[DISPOSED] EntityPushButton for " + ControllerId);
        }
        #endregion REGISTRATION HANDLING

        // UI FEEDBACK EVENT FIRING --------------------------------------------
        #region Events Callbacks      
        /// <summary>
        /// Occurs when an event is triggered by the entity.
        /// </summary>
        [EntityEvent(Id = "PushEvent", FriendlyName = "Push Button Event", NameLocalizationKey = "eventPushButton")]

        [EntityEventMetadata(Programmable = true)]
        public event EventHandler PushEvent;

        /// <summary>
        /// Evokes events by name.
        /// </summary>
        /// <param name="eventName">The event to evoke as defined by the corresponding <see cref="EntityEventAttribute"/>.</param>
        private void FireEvent(string eventName)
        {
            LogDebug("[EVENTS] " + eventName + " Evoking");
            // Only "PushEvent" is handled. Any other name is logged and then does nothing.
            switch (eventName)
            {
                case "PushEvent":
                    PushEvent?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
        #endregion Events Callbacks

        // @ADD DYNAMIC PAD onlineIndicator:isOnline PROPERTIES ----------------
        #region 'onlineIndicator:isOnline' Properties
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; } = false;

        /// <summary>
        /// Triggers the event that notifies listeners when the value of the property changes.
        /// </summary>
        /// <remarks>Call this method to raise the <c>OnlineIndicatorIsOnlineChanged</c> event, typically
        /// after the underlying value has been updated. This allows consumers to respond to changes in the
        /// property.</remarks>
        private void TriggerOnlineIndicatorIsOnlineChangedEvent()
        {
            // The id must match the EntityProperty Id on OnlineIndicatorIsOnline.
            NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        /// <summary>
        /// Updates the online status of a device identified by the specified controller ID.
        /// </summary>
        /// <param name="controllerId">The unique identifier of the controller whose device status is being updated.</param>
        /// <param name="Online"><see langword="true"/> to set the device as online; <see langword="false"/> to set it as offline.</param>
        public void ChangeStatus(string controllerId, bool Online)
        {
            // The target is looked up in the static registry by id, so this can update a different
            // instance than the one it is called on. An unknown id is ignored without logging.
            var device = GetDevice(controllerId);
            if (device != null)
            {
                device.OnlineIndicatorIsOnline = Online;
                device.TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
        }
        #endregion 'onlineIndicator:isOnline' Properties


        // @ADD DYNAMIC PAD CONSTRUCTOR ----------------------------------------
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="EntityPushButton"/> class, representing a specific entity in
        /// the Crestron 
        /// system.
        /// </summary>
        /// <remarks>The constructor sets up the initial state of the device by configuring its visibility,
        /// user interface definition, and event handling capabilities. It also registers the device for backend
        /// communication and triggers necessary updates to reflect its initial state.</remarks>
        /// <param name="controllerId">The unique identifier for the controller managing this push button instance.</param>
        /// <param name="driverId">The unique identifier for the driver associated with this push button instance.</param>
        public EntityPushButton(string controllerId, string driverId)
            : base(controllerId)
        {
            // Order matters here. Visibility is read before the XML is built from it, the loggers
            // are created before the objects that take _componentLogger, and notifications go out
            // only after the device is registered.
            try
            {
                // ------------------------------ Device driverId set ------------------------------
                DriverId = driverId;

                // ------------------------------ Device visibility home and room set ------------------------------
                VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, controllerId) ?? true;
                // With no stored setting, the tile is shown in the room and hidden from home.
                // These defaults match the property initializers and the Set*Visibility methods.
                VisibleInHome = Settings.GetTileHomeVisibility(DriverId, controllerId) ?? false;

                // ------------------------------ Device XML set once ------------------------------
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(BaseXML.ButtonXML, VisibleInHome, VisibleInRoom);

                // ------------------------------ Entity Logger ------------------------------
                _driverLogger = new EntityLogger();
                _componentLogger = _driverLogger.GetComponentLogger("Entity", "EntityPushButton");

                // ------------------------------ Manage the uiDefinition ------------------------------
                var uiDefinitionXml = SharedUiXmlManager.EnsureDeviceXmlCurrent("EntityPushButton", controllerId, ExtensionUiDefinition, "EntityPushButton");

                // The XML returned by EnsureDeviceXmlCurrent is used here, so this property may
                // differ from ExtensionUiDefinition.
                var uiDefinitionInstance = new UiDefinitionProperty(uiDefinitionXml, _componentLogger);

                AddProperty(uiDefinitionInstance, "extension:uiDefinition", uiDefinitionInstance);

                var extensionDoCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, _componentLogger);

                AddCommand(
                    this,
                    "extension:doCommand",
                    extensionDoCommandExecutor);

                var extensionSetPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, _componentLogger);

                AddCommand(
                    this,
                    "extension:setPropertyValue",
                    extensionSetPropertyValueExecutor);

                // ------------------------------ Register device globally ------------------------------
                RegisterDevice(controllerId, this);

                // ------------------------------ Notify the SIMPL program with XML Definition and Online event ------------------------------
                TriggerExtensionUiDefinitionChangedEvent();
                TriggerOnlineIndicatorIsOnlineChangedEvent();
            }
            catch (Exception ex)
            {
                // DriverId is assigned first, so it is normally set when this is logged. The
                // exception is rethrown with its stack trace intact and construction fails.
                LogDebug("[ERROR] " + DriverId + " EntityPushButton in constructor: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Refreshes the visibility configuration and associated properties for the current tile.
        /// </summary>
        /// <remarks>Updates the extension definition and triggers necessary notifications to ensure the
        /// tile visibility is properly refreshed. Should be called after changing visibility flags to synchronize
        /// changes.</remarks>
        private void RefreshTileVisibilityDefinition()
        {
            try
            {
                // The flags are applied to the current definition, not to BaseXML, so earlier
                // changes to the definition are carried forward.
                ExtensionUiDefinition = SharedUiXmlManager.ApplyTileVisibility(ExtensionUiDefinition, VisibleInHome, VisibleInRoom);
                SharedUiXmlManager.EnsureDeviceXmlCurrent("EntityPushButton", ControllerId, ExtensionUiDefinition, "EntityPushButton");
                TriggerExtensionUiDefinitionChangedEvent();
                LogDebug("[UIXML][TILE][REFRESH] ControllerId=[" + ControllerId + "], Home=[" + VisibleInHome + "], Room=[" + VisibleInRoom + "]");
            }
            catch (Exception ex)
            {
                LogDebug("[ERROR][UIXML][TILE] ControllerId=[" + ControllerId + "], Error=[" + ex.Message + "]");
            }
        }

        /// <summary>
        /// The setter is private, so this changes only through the constructor and
        /// SetTileRoomVisibility.
        /// </summary>
        [EntityProperty(Id = "visibleInRoom")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInRoom { get; private set; } = true;

        public void SetTileRoomVisibility(string deviceId)
        {
            // Unlike the label and status updates, this acts only when the id matches this
            // instance's own ControllerId, using an ordinal comparison. Any other id is ignored.
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool oldVisibleInRoom = device.VisibleInRoom;
                device.VisibleInRoom = Settings.GetTileRoomVisibility(DriverId, deviceId) ?? true;
                // Notification is sent on every call, even when the stored setting has not
                // changed.
                device.NotifyPropertyChanged("visibleInRoom", new DriverEntityValue(device.VisibleInRoom));
                // The XML is rebuilt only when the flag actually flips, so repeated calls with the
                // same setting leave the UI definition alone.
                if (oldVisibleInRoom != device.VisibleInRoom)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        /// <summary>
        /// The setter is private, so this changes only through the constructor and
        /// SetTileHomeVisibility.
        /// </summary>
        [EntityProperty(Id = "visibleInHome")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool VisibleInHome { get; private set; } = false;

        public void SetTileHomeVisibility(string deviceId)
        {
            var device = string.Equals(deviceId, ControllerId, StringComparison.Ordinal) ? this : null;
            if (device != null)
            {
                bool oldVisibleInHome = device.VisibleInHome;
                device.VisibleInHome = Settings.GetTileHomeVisibility(DriverId, deviceId) ?? false;
                device.NotifyPropertyChanged("visibleInHome", new DriverEntityValue(device.VisibleInHome));
                if (oldVisibleInHome != device.VisibleInHome)
                {
                    RefreshTileVisibilityDefinition();
                }
            }
        }

        /// <summary>
        /// Stays empty except during the one-second "On" or "Off" window set by UpdateEventStatus.
        /// </summary>
        [EntityProperty(Id = "devicestatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus { get; private set; } = "";

        [EntityCommand(Id = "Pulse")]
        public void PulseCommand()
        {
            // Sends the command with an empty JSON array as parameters. The call returns before
            // any reply is seen here.
            DeviceTransport.HandleEmptyParams(DriverId, ControllerId, 0x0006, 0x3F01, "[]"); // send COMMAND

            // "Checking" is only published, never stored in DeviceStatus.
            string tempStatus = "Checking";
            NotifyPropertyChanged("devicestatus", new DriverEntityValue(tempStatus));
            // One second later the stored DeviceStatus is republished, as it stands at that
            // moment. PulseCommand does not wait for this.
            Task.Delay(TimeSpan.FromSeconds(1.0)).ContinueWith(_ => NotifyPropertyChanged("devicestatus", new DriverEntityValue(DeviceStatus)));
        }
        #endregion Constructor & Overrides

        // @ADD DYNAMIC PAD METHODS --------------------------------------------
        #region @UICLASS METHODS (CALLED FROM SIMPL+)
        [EntityProperty(Id = "dynamicLabel")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicLabel { get; private set; } = "Button";

        /// <summary>
        /// Updates the label of the device with the specified ID to the new value.
        /// </summary>
        /// <param name="deviceId">The unique identifier of the device whose label needs to be updated. Cannot be null or empty.</param>
        /// <param name="newLabel">The new label to assign to the device. Cannot be null or empty.</param>
        public void UpdateDeviceLabel(string deviceId, string newLabel)
        {
            // This looks up the static registry, so it can relabel any registered device, not only
            // this instance.
            var device = GetDevice(deviceId);
            if (device != null)
            {
                device.DynamicLabel = newLabel;
                device.NotifyPropertyChanged("dynamicLabel", new DriverEntityValue(newLabel));
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }

        public void UpdateEventStatus(string deviceId, bool state)
        {
            var device = GetDevice(deviceId);
            if (device != null)
            {
                // Only a true state raises PushEvent. A false state just shows "Off".
                if (state)
                {
                    LogDebug(string.Format("[UPDATE] Active Event State: {0}", state));
                    device.FireEvent("PushEvent");
                    device.DeviceStatus = "On";
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                    // After one second the status is reset to empty, whatever it has become in the
                    // meantime.
                    Task.Delay(TimeSpan.FromSeconds(1.0)).ContinueWith(_ => { device.DeviceStatus = ""; device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus)); });
                }
                else
                {
                    device.DeviceStatus = "Off";
                    device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus));
                    // The same one-second reset to empty as for the "On" state.
                    Task.Delay(TimeSpan.FromSeconds(1.0)).ContinueWith(_ => { device.DeviceStatus = ""; device.NotifyPropertyChanged("devicestatus", new DriverEntityValue(device.DeviceStatus)); });
                }
            }
            else
            {
                LogDebug("[ERROR] Device with ID " + deviceId + " not found.");
            }
        }
        #endregion @UICLASS METHODS (CALLED FROM SIMPL+)

        // ANY FIELDS GO HERE
        #region FIELDS GO HERE
        private readonly IDriverLogger _driverLogger;
        /// <summary>
        /// Both logger fields are readonly, so they can only be assigned in the constructor.
        /// </summary>
        private readonly IComponentLogger _componentLogger;

        #endregion FIELDS GO HERE
    }
}

/*
 * Keeps a device's identity fields and a list of DeviceAttribute entries keyed by cluster id and
 * attribute id, and passes value changes on to driver callbacks. The constructor gives seven
 * overridable setting callbacks to Settings under the driver id and device id, and
 * UnregisterInstallerSettings later removes them using the stored driver id. UpdateAttribute only
 * stores a value. UpdateAttributeCore stores the value, logs timing, and then forwards attributes
 * that are neither metadata nor opted out to one of two handlers the caller supplies.
 * InitializeAttributes replays each attribute's first pending value through the overridable
 * UpdateAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    public abstract class DeviceBase : IDevice
    {
        /// <summary>
        /// Kept from the constructor so that unregistration uses the same driver key as
        /// registration, including null when no driverId was passed.
        /// </summary>
        private readonly string _installerSettingsDriverId;

        internal void UnregisterInstallerSettings()
        {
            // Passes the stored driver id, the current Id and this instance, so only this device's
            // registered callbacks are targeted.
            Settings.UnregisterDeviceActions(_installerSettingsDriverId, Id, this);
        }


        private static void LogDebug(string message) =>
            MyLogger.LogDebug("DeviceBase", message);

        public string DeviceSubType { get; private set; } // Sub type property of the device

        public string Id { get; set; } // Unique identifier for the device

        public string Name { get; set; } // Friendly name of the device

        public int RoomId { get; set; } // Room ID where the device is located

        public bool Online { get; set; } // Indicates if the device is online

        public string BackendType { get; set; } // Represents the driver type matching device

        public bool BridgeToMatter { get; set; } // Indicates if the device is bridged

        public bool UnableToLoad { get; set; } // Indicates if the device was unable to load

        public List<DeviceAttribute> Attributes { get; set; } // List of device attributes

        public DeviceBase(
            string deviceSubType,
            string id,
            string name,
            int roomId,
            bool online,
            string backendType,
            bool bridgeToMatter,
            bool unableToLoad,
            string driverId = null
        )
        {
            _installerSettingsDriverId = driverId;
            DeviceSubType = deviceSubType;
            Id = id;
            Name = name;
            RoomId = roomId;
            Online = online;
            BackendType = backendType;
            BridgeToMatter = bridgeToMatter;
            UnableToLoad = unableToLoad;
            Attributes = new List<DeviceAttribute>();

            // Register device-scoped setting callbacks in Settings dictionaries
            Settings.RegisterDevice1(driverId, id, VirtualSetTileRoomVisibility);
            Settings.RegisterDevice2(driverId, id, VirtualSetTileHomeVisibility);
            Settings.RegisterDevice3(driverId, id, VirtualSetTileHVACMODESVisibility);
            Settings.RegisterDevice4(driverId, id, VirtualSetTileShadesAdvanced);
            // Unlike the other six callbacks, this one returns a Task, so its base version
            // completes at once with Task.CompletedTask.
            Settings.RegisterDevice5(driverId, id, VirtualSetContainerLevel);
            Settings.RegisterDevice6(driverId, id, VirtualSetContainerOrder);
            Settings.RegisterDevice7(driverId, id, VirtualSetShadesPercentVisibility);
        }

        public virtual void VirtualSetTileRoomVisibility(string deviceId) { }
        public virtual void VirtualSetTileHomeVisibility(string deviceId) { }
        public virtual void VirtualSetTileHVACMODESVisibility(string deviceId) { }
        public virtual void VirtualSetTileShadesAdvanced(string deviceId) { }
        public virtual void VirtualSetShadesPercentVisibility(string deviceId) { }
        public virtual System.Threading.Tasks.Task VirtualSetContainerLevel(string deviceId) => System.Threading.Tasks.Task.CompletedTask;
        public virtual void VirtualSetContainerOrder(string deviceId) { }








        /// <summary>
        /// Subclasses return true to keep an attribute's value stored but stop UpdateAttributeCore
        /// from forwarding it; the base version opts nothing out.
        /// </summary>
        protected virtual bool IsOptionalNonRoutableAttribute(int clusterId, int attributeId)
        {
            return false;
        }

        public virtual void InitializeAttributes()
        {
            // Iterates over a snapshot, so an UpdateAttribute override that adds or removes
            // attributes cannot break the enumeration.
            foreach (var attribute in Attributes.ToList())
            {
                if (attribute == null)
                    continue;

                // Only the first queued value is replayed; an empty NewValue yields its element
                // type's default value, which is still passed on.
                var attributeValue = attribute.NewValue.FirstOrDefault();

                if (DeviceAttribute.IsMetadataAttribute(attribute.AttributeId))
                {
                    LogDebug(
                        $"[ATTR_INIT][METADATA][SKIP_ROUTE] " +
                        $"Device=[{Name}], " +
                        $"Cluster=[{attribute.ClusterId}], Attribute=[{attribute.AttributeId}]"
                    );
                    continue;
                }

                // Calls the virtual UpdateAttribute, so a subclass override receives each replayed
                // value, not just the base store-only path.
                UpdateAttribute(attribute.ClusterId, attribute.AttributeId, attributeValue);
            }
        }

        public virtual void UpdateAttribute(int clusterId, int attributeId, object newValue)
        {
            // When entries are duplicated, the first match by cluster and attribute id wins.
            var attribute = Attributes.FirstOrDefault(attr =>
                attr.ClusterId == clusterId && attr.AttributeId == attributeId
            );

            if (attribute == null)
            {
                // The format shows each id in decimal and hex: attribute 0 in cluster 6 logs
                // "Attribute 0 (0x0) in cluster 6 (0x6)".
                LogDebug(string.Format(
                    "[ERROR] Attribute {0} (0x{0:X}) in cluster {1} (0x{1:X}) not found for device {2}.",
                    attributeId, clusterId, Name
                ));
                return;
            }

            attribute.UpdateValue(newValue);
        }

        public DeviceAttribute GetAttribute(int clusterId, int attributeId)
        {
            // Returns null when no attribute matches, so callers must check the result.
            return Attributes.FirstOrDefault(attr =>
                attr.ClusterId == clusterId && attr.AttributeId == attributeId
            );


        }

        protected void UpdateAttributeCore(
            int clusterId,
            int attributeId,
            object newValue,
            string driverId,
            Action<string, int, object> handleGeneralCluster,
            Action<string, int, int, object> handleDeviceCluster)
        {
            // Subclasses call this with their driver id and handlers; the order of steps below
            // decides what is stored and what is forwarded.
            var attribute = Attributes.FirstOrDefault(attr =>
                attr.ClusterId == clusterId && attr.AttributeId == attributeId);

            if (attribute == null)
            {
                LogDebug(
                    $"[ATTR][MISSING] {driverId} " +
                    $"Device=[{Name}], " +
                    $"Cluster=[{clusterId}], Attribute=[{attributeId}]"
                );
                return;
            }

            // A failed store is logged and ends the call, so nothing is forwarded for a value that
            // was not stored.
            try
            {
                attribute.UpdateValue(newValue);
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[ATTR][UPDATE_ERROR] {driverId} " +
                    $"Device=[{Name}], " +
                    $"Cluster=[{clusterId}], Attribute=[{attributeId}], Error=[{ex.Message}]"
                );
                return;
            }

            // Timing is logged only when the tracker returns a value for this device, cluster and
            // attribute.
            var txToParseMs = Diagnostics.TimingTracker.GetTransportElapsedMs(
                Id,
                clusterId,
                attributeId
            );

            if (txToParseMs.HasValue)
            {
                LogDebug(
                    $"[TIMING][ATTR] {driverId} " +
                    $"Id=[{Id}] Name=[{Name}] " +
                    $"C=[{clusterId}] A=[{attributeId}] TxToParse=[{txToParseMs.Value}ms] V=[{newValue}]"
                );
            }

            // Metadata and opted-out attributes are checked after the store, so their value is
            // kept but not forwarded.
            if (DeviceAttribute.IsMetadataAttribute(attributeId))
            {
                LogDebug(
                    $"[ATTR][METADATA][SKIP_ROUTE] {driverId} " +
                    $"Device=[{Name}], " +
                    $"Cluster=[{clusterId}], Attribute=[{attributeId}]"
                );
                return;
            }

            if (IsOptionalNonRoutableAttribute(clusterId, attributeId))
            {
                LogDebug(
                    $"[ATTR][OPTIONAL][SKIP_ROUTE] {driverId} " +
                    $"Device=[{Name}], " +
                    $"Cluster=[{clusterId}], Attribute=[{attributeId}]"
                );
                return;
            }

            // Cluster 0xFC00 (64512) goes to the general handler, which gets no cluster id; every
            // other cluster goes to the device handler with its cluster id. A null handler is
            // skipped silently by ?.Invoke.
            if (clusterId == 0xFC00)
            {
                handleGeneralCluster?.Invoke(Id, attributeId, newValue);
            }
            else
            {
                handleDeviceCluster?.Invoke(Id, clusterId, attributeId, newValue);
            }
        }



    }
}

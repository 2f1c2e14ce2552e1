/*
 * Groups devices into rooms and keeps a registry of rooms for each driver id. DeviceRoom holds one
 * room's device list and ignores null or repeated device ids. BaseRooms maps each driver id to
 * that driver's rooms, so the same room id can be used by different drivers. Every lookup returns
 * "Unknown", null or an empty list when the driver has no entry, and ClearRooms drops a driver's
 * whole entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace VELLERA
{
    public class DeviceRoom : IRoom
    {
        public int Id { get; set; } // Room ID
        public string Name { get; set; } // Room Name
        public List<IDevice> Devices { get; set; } = new List<IDevice>(); // List of devices in the room

        public DeviceRoom(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public void AddDevice(IDevice device)
        {
            // Duplicates are detected by Id, so a second instance with an existing Id is ignored
            // and not swapped in.
            if (device != null && !Devices.Exists(d => d.Id == device.Id))
            {
                Devices.Add(device);
            }
        }

        public void RemoveDevice(string deviceId)
        {
            // Removes every entry with that Id, and does nothing if none match.
            Devices.RemoveAll(d => d.Id == deviceId);
        }

        // Method to calculate device counts by type
        public Dictionary<string, int> GetDeviceCountsByTypeInRoom()
        {
            // Groups by runtime class name: two devices of one class and one of another give
            // counts of 2 and 1.
            return Devices
                .GroupBy(device => device.GetType().Name) // Group by device type
                .ToDictionary(group => group.Key, group => group.Count()); // Count devices by type
        }
    }

    public static class BaseRooms
    {
        // driverId => rooms registered by that driver
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<DeviceRoom>> RoomsByDriver =
            new System.Collections.Concurrent.ConcurrentDictionary<string, List<DeviceRoom>>();

        // Get a room name by a device ID
        public static string GetRoomNameByDeviceId(string driverId, string deviceId)
        {
            // Returns the name of the first room that holds the device; a missing driver, no
            // matching room or a null room name all give "Unknown".
            return RoomsByDriver.TryGetValue(driverId, out var rooms)
                ? rooms.FirstOrDefault(room => room.Devices.Any(device => device.Id == deviceId))?.Name ?? "Unknown"
                : "Unknown";
        }

        // Get a room name by room ID
        public static string GetRoomNameById(string driverId, int roomId)
        {
            return RoomsByDriver.TryGetValue(driverId, out var rooms)
                ? rooms.FirstOrDefault(room => room.Id == roomId)?.Name ?? "Unknown"
                : "Unknown";
        }

        // Add a room
        public static void AddRoom(string driverId, DeviceRoom room)
        {
            // Creates an empty list the first time a driver adds a room.
            List<DeviceRoom> rooms = RoomsByDriver.GetOrAdd(driverId, _ => new List<DeviceRoom>());

            var existing = rooms.FirstOrDefault(r => r.Id == room.Id);
            if (existing != null)
            {
                // Update name/devices instead of duplicating or ignoring new names
                existing.Name = room.Name;
                existing.Devices = room.Devices;
            }
            else
            {
                rooms.Add(room);
            }
        }

        public static List<DeviceRoom> GetAllRooms(string driverId)
        {
            // Returns a new list holding the same room objects, so adding to or removing from the
            // result leaves the registry unchanged, but edits to a room are shared.
            return RoomsByDriver.TryGetValue(driverId, out var rooms)
                ? new List<DeviceRoom>(rooms)
                : new List<DeviceRoom>();
        }

        public static DeviceRoom GetRoomById(string driverId, int roomId)
        {
            return RoomsByDriver.TryGetValue(driverId, out var rooms)
                ? rooms.Find(room => room.Id == roomId)
                : null;
        }

        public static void RemoveRoomById(string driverId, int roomId)
        {
            if (RoomsByDriver.TryGetValue(driverId, out var rooms))
            {
                rooms.RemoveAll(room => room.Id == roomId);
            }
        }

        public static void ClearRooms(string driverId)
        {
            // Removes the driver's entry entirely, so the next AddRoom call for that driver starts
            // a fresh list.
            RoomsByDriver.TryRemove(driverId, out _);
        }
    }
}

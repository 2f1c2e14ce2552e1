/*
 * Groups the entry state and entry error data types that are registered with the SDK. The error
 * type declares no values.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    public static class Entry
    {
        [EntityDataType(Id = "entry:State")]
        public enum EntryState
        {
            Closed,
            Closing,
            Opening,
            Open
        }

        [EntityDataType(Id = "entry:Error")]
        public enum EntryError
        {
        }
    }
}

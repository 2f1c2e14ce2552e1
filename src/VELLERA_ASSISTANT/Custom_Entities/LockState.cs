/*
 * Declares the lock data type, including the transitional Locking and Unlocking states.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "lock:State")]
    public enum LockState
    {
        Locking,
        Unlocking,
        Unlocked,
        Locked
    }
}

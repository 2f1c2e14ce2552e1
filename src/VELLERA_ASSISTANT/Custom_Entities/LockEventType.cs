/*
 * Declares the lock event kinds, which separate each locked or unlocked outcome by its trigger
 * (remote, keypad, manual, schedule or auto-relock).
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "lock:EventType")]
    public enum LockEventType
    {
        Locked,
        LockedRemotely,
        LockedByAutoRelock,
        LockedBySchedule,
        LockedManually,
        LockedFromKeypad,
        Unlocked,
        UnlockedBySchedule,
        UnlockedFromKeypad,
        UnlockedManually,
        UnlockedRemotely
    }
}

/*
 * Declares the lock error data type, with None meaning no error.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "lock:ErrorCode")]
    public enum LockErrorCode
    {
        None,
        TimedOut
    }
}

/*
 * Declares the result codes for entry user management operations.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "entryUserManagement:ErrorCode")]
    public enum EntryUserManagementErrorCode
    {
        None,
        Other,
        MaxUserLimitReached,
        UserNotFound
    }
}

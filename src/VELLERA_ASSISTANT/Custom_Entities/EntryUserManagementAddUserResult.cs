/*
 * Result record pairing a user ID with an error code for the entity model. Both properties have
 * private setters, so only the constructor sets them.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "entryUserManagement:AddUserResult")]
    public class EntryUserManagementAddUserResult
    {
        public EntryUserManagementAddUserResult(string userId, EntryUserManagementErrorCode errorCode)
        {
            UserId = userId;
            ErrorCode = errorCode;
        }

        [EntityProperty]
        public string UserId { get; private set; }

        [EntityProperty]
        public EntryUserManagementErrorCode ErrorCode { get; private set; }
    }
}

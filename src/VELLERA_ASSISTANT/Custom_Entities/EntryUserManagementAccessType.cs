/*
 * Declares the access schedule kinds that an entry user can hold.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "entryUserManagement:AccessType")]
    public enum EntryUserManagementAccessType
    {
        Always,
        Temporary,
        Weekly,
        WeeklyWithDuration
    }
}

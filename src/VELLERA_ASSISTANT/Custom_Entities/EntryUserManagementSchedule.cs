/*
 * Schedule entity that combines an access type with an optional weekly schedule and an optional
 * time interval. The values are set only through the constructor.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "entryUserManagement:Schedule")]
    public class EntryUserManagementSchedule
    {
        /// <summary>
        /// The weekly schedule and time interval default to null, so a caller can pass just the
        /// access type and the other two properties stay null.
        /// </summary>
        public EntryUserManagementSchedule(EntryUserManagementAccessType accessType, EntryUserManagementWeeklyAccessTime weeklyAccessSchedule = null, EntryUserManagementTimeInterval timeInterval = null)
        {
            AccessType = accessType;
            WeeklyAccessSchedule = weeklyAccessSchedule;
            TimeInterval = timeInterval;
        }

        [EntityProperty]
        public EntryUserManagementAccessType AccessType { get; private set; }

        [EntityProperty]
        public EntryUserManagementWeeklyAccessTime WeeklyAccessSchedule { get; private set; }

        [EntityProperty]
        public EntryUserManagementTimeInterval TimeInterval { get; private set; }
    }

}

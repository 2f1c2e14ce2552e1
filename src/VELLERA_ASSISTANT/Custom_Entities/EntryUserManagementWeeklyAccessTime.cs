/*
 * Weekly access window entity: a set of active days plus start and stop times kept as minute
 * counts, all set once in the constructor.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Generic;

namespace VELLERA
{
    [EntityDataType(Id = "entryUserManagement:WeeklyAccessTime")]
    public class EntryUserManagementWeeklyAccessTime
    {
        /// <summary>
        /// The collection reference is stored as given, not copied, and the minute values are not
        /// range-checked here.
        /// </summary>
        public EntryUserManagementWeeklyAccessTime(ICollection<DayOfWeek> activeDays, long startTimeInMinutes, long stopTimeInMinutes)
        {
            ActiveDays = activeDays;
            StartTimeInMinutes = startTimeInMinutes;
            StopTimeInMinutes = stopTimeInMinutes;
        }

        [EntityProperty]
        public ICollection<DayOfWeek> ActiveDays { get; private set; }

        [EntityProperty]
        public long StartTimeInMinutes { get; private set; }

        [EntityProperty]
        public long StopTimeInMinutes { get; private set; }
    }

}

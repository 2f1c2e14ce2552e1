/*
 * Entity holding a start and a stop time as plain strings. Neither format nor order is checked
 * here, and both values are fixed once the constructor runs.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "entryUserManagement:TimeInterval")]
    public class EntryUserManagementTimeInterval
    {
        public EntryUserManagementTimeInterval(string startTime, string stopTime)
        {
            StartTime = startTime;
            StopTime = stopTime;
        }

        [EntityProperty]
        public string StartTime { get; private set; }

        [EntityProperty]
        public string StopTime { get; private set; }
    }
}

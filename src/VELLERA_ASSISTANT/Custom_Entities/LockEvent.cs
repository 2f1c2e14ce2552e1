/*
 * Lock event entity with an event type and an optional associated user ID, which stays null when
 * the constructor gets none.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "lock:Event")]
    public class LockEvent
    {
        public LockEvent(LockEventType eventType, string associatedUserId = null)
        {
            EventType = eventType;
            AssociatedUserId = associatedUserId;
        }

        [EntityProperty]
        public LockEventType EventType { get; private set; }

        [EntityProperty]
        public string AssociatedUserId { get; private set; }
    }
}

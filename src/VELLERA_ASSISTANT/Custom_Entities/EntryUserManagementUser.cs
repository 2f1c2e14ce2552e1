/*
 * Mutable user record for the entity model. Its user ID, name, enabled flag and access schedule
 * are exposed as entity properties and can be reassigned after construction.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "entryUserManagement:User")]
    public class EntryUserManagementUser
    {
        public EntryUserManagementUser(string userId, string name, bool? enabled, EntryUserManagementSchedule accessSchedule = null)
        {
            _userId = userId;
            _name = name;
            _enabled = enabled;
            _schedule = accessSchedule;
        }

        private string _userId;

        [EntityProperty]
        public string UserId { get { return _userId; } set { _userId = value;} }

        private string _name;

        [EntityProperty]
        public string Name { get { return _name; } set { _name = value; } }

    	/// <summary>
    	/// The PIN is internal and has no EntityProperty attribute, so it is not among the exposed
    	/// properties. The constructor never sets it, so it stays null until assigned.
    	/// </summary>
    	private string _pin;
        internal string Pin { get { return _pin; } set { _pin = value; } }
        
    	private bool? _enabled;

        [EntityProperty]
        public bool? Enabled { get { return _enabled; } set { _enabled = value; } }

        private EntryUserManagementSchedule _schedule;

        [EntityProperty]
        public EntryUserManagementSchedule AccessSchedule { get { return _schedule; } set { _schedule = value; } }
    }
}

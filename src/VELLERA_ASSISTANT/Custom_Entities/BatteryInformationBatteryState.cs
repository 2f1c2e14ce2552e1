/*
 * Declares the battery state data type for the SDK entity model.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "batteryInformation:BatteryState")]
    public enum BatteryInformationBatteryState
    {
        Good
    }
}

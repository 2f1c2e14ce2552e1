/*
 * Declares the battery size data type for the SDK entity model.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "batteryInformation:BatterySize")]
    public enum BatteryInformationBatterySize
    {
        Aaa
    }
}

using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    /// <summary>
    /// Declares no members; only the EntityDataType id is attached here.
    /// </summary>
    [EntityDataType(Id = "errorIndicator:DeviceErrorCodeSeverity")]
    public enum ErrorIndicatorDeviceErrorCodeSeverity
    {
    }
}

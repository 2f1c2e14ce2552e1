/*
 * Device error entity carrying a code, a readable message and a severity. All three are set once
 * by the constructor and exposed to the entity model.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace VELLERA
{
    [EntityDataType(Id = "errorIndicator:DeviceErrorCode")]
    public class ErrorIndicatorDeviceErrorCode
    {
        public ErrorIndicatorDeviceErrorCode(string code, string message, ErrorIndicatorDeviceErrorCodeSeverity severity)
        {
            Code = code;
            Message = message;
            Severity = severity;
        }

        [EntityProperty]
        public string Code { get; private set; }

        [EntityProperty]
        public string Message { get; private set; }

        [EntityProperty]
        public ErrorIndicatorDeviceErrorCodeSeverity Severity { get; private set; }
    }
}

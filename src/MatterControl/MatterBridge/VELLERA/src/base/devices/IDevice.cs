/*
 * Defines what a bridged device exposes: id, name, backend type, subtype, online flag, and
 * attributes looked up or updated by cluster id and attribute id.
 */
using System.Collections.Generic;

namespace VELLERA
{
    public interface IDevice
    {
        string Id { get; }
        string Name { get; set; }
        string BackendType { get; set; }
        string DeviceSubType { get; }
        bool Online { get; set; }
        List<DeviceAttribute> Attributes { get; }
        DeviceAttribute GetAttribute(int clusterId, int attributeId);
        void UpdateAttribute(int clusterId, int attributeId, object newValue);
    }
}

/*
 * Shared numeric identifiers for clusters and attributes, kept both as int constants and as enums,
 * plus two small process-wide helpers. Several entries carry the same number under different
 * names: 0xF001 through 0xF003 equal 61441 through 61443 in Globals.SCAttributeID, and 0x3F00
 * equals 16128 in Globals.DCAttributeID.
 */
using System;

namespace VELLERA
{
    public static class ClusterIds
    {
        public const int Cluster_Cluster_Id_Id = 0x0001;
        public const int Cluster_Device_OnOff_Id = 0x0006;
        public const int Cluster_Device_Switch_Id = 0x003B;
    }

    public static class ClusterAttributeIds
    {
        public const int Cluster_Cluster_Id_Attribute_Id = 0x0001;
        public const int General_Config_Name = 0xF001;
        public const int General_Config_RoomId = 0xF002;
        public const int General_Standard_State_Connectivity = 0xF003;
        public const int General_Config_Crestron_Id_TILEROOMSTACK = 0xF008;
        public const int Cluster_Device_OnOff_Read_On = 0x3F00;
        public const int Cluster_Device_OnOff_Read_Trigger = 0x3F01;
        /// <summary>
        /// Shares 0x3F00 with Cluster_Device_OnOff_Read_On, so only the cluster id used alongside
        /// it tells the two apart.
        /// </summary>
        public const int Cluster_Device_Switch_Event = 0x3F00;
    }

    public enum GeneralAttribute
    {
        Name = 0xF001,
        Room = 0xF002,
        Online = 0xF003,
        PresentationURI = 0xF008
    }

    public enum DeviceClusters
    {
        OnOff = 0x0006
    }

    public enum SOnOffAttribute
    {
        OnOff = 0x3F00
    }

    public static class OptionsType
    {
        public const int SetMode = 0x0202;
    }

    public static class Globals
    {
        public enum SCAttributeID
        {
            Att61441 = 61441,
            Att61442 = 61442,
            Att61443 = 61443
        }

        public enum DCAttributeID
        {
            Att16128 = 16128
        }
    }

    // Level (not on/off) goes on cluster 8, like EntityLightTunable.
    public enum UpdaterType
    {
        ON_OFF = 0x0008,
        CCT_MODE_VALUE = 0x0300
    }

    public enum OperationId
    {
        Set = 0x3F00
    }

    public static class Ext
    {
        public static DateTime NowWithTimeZone()
        {
            // Returns local machine time with DateTimeKind.Local; no offset is attached and
            // nothing is converted.
            return DateTime.Now;
        }
    }

    public static class Common
    {
        /// <summary>
        /// One static value for the whole process, shared by every driver instance.
        /// </summary>
        public static string Token { get; set; }
    }
}

/*
 * Nested constant tables that name cluster ids, and attribute ids grouped by cluster; each
 * attribute name ends in its decimal value. The cluster ids repeat values from the VELLERA
 * namespace (0x0006 on/off, and 0x0008, the value of UpdaterType.ON_OFF). The general attribute
 * ids 61441 to 61443 equal 0xF001 to 0xF003 there.
 */
namespace Helpers
{
    public static class Routines
    {
        public static class Dashboard
        {
            public static class Constants
            {
                public static class ClusterIds
                {
                    public const int OnOff = 0x0006;
                    public const int Level = 0x0008;
                    /// <summary>
                    /// 0x0300 is the same value as UpdaterType.CCT_MODE_VALUE.
                    /// </summary>
                    public const int ColorControl = 0x0300;
                }

                public static class AttributeIds
                {
                    public static class Device
                    {
                        public static class ClusterOnOffAttributes
                        {
                            public const int OnOff_16128 = 16128;
                        }

                        public static class ClusterLevelAttributes
                        {
                            /// <summary>
                            /// Same number as OnOff_16128, so an attribute id is distinct only
                            /// together with its cluster id.
                            /// </summary>
                            public const int CurrentLevel_16128 = 16128;
                            public const int SwitchOnPercentBehavior16129 = 16129;
                        }

                        public static class ClusterColorControlAttributes
                        {
                            public const int ColorTemperature_16128 = 16128;
                            public const int ColorTemperatureKelvinMin_16131 = 16131;
                            public const int ColorTemperatureKelvinMax_16132 = 16132;
                            public const int ColorCapabilities_16133 = 16133;
                        }
                    }

                    public static class Shared
                    {
                        public static class Device
                        {
                            public static class ClusterGeneralAttributes
                            {
                                public const int Name_61441 = 61441;
                                public const int RoomID_61442 = 61442;
                                public const int OnlineState_61443 = 61443;
                                /// <summary>
                                /// 61448 is 0xF008, the value of GeneralAttribute.PresentationURI.
                                /// </summary>
                                public const int Reserved_61448 = 61448;
                            }
                        }
                    }
                }
            }
        }
    }
}

namespace VELLERA
{
    /// <summary>
    /// Defines the <see cref="BaseXML" />.
    /// </summary>
    public static class BaseXML
    {
        /// <summary>
        /// Defines the PulseXML.
        /// </summary>
        public static readonly string PulseXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icBroadcastRegular"" status=""{devicestatus}"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}"" action=""command:Pulse""/>
            <layouts>
                <layout id=""MainLayout1"" title=""{dynamicLabel}"" isdefaultlayout=""#true"">

                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";
         
        /// <summary>
        /// Defines the ButtonXML.
        /// </summary>
        public static readonly string ButtonXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icBroadcastRegular"" status=""{devicestatus}"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}"" action=""command:Pulse""/>
            <layouts>
                <layout id=""MainLayout1"" title=""{dynamicLabel}"" isdefaultlayout=""#true"">

                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the AirconditionerXML.
        /// </summary>
        public static readonly string AirconditionerXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""{modeIcon}"" status=""{devicestatus}"" navigation=""show:MainLayout1"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""MainLayout1"" title=""^uiAirConditionerTitle"" isdefaultlayout=""#true"">
                    <controls>
                    <controlgroup>
                        <thermostat id=""ACID"" title=""{acTitle}""
                                    heatmodeenabled=""{heatModeEnabled}""
                                    coolmodeenabled=""{coolModeEnabled}""
                                    automodeenabled=""{autoModeEnabled}""
                                    temperatureunits=""{temperatureUnits}""
                                    toplefticon=""{modeIcon}""
                                    setpointauto=""{setpointAuto}""
                                    setpointcool=""{setpointCool}""
                                    setpointheat=""{setpointHeat}""
                                    modeicon=""{modeIcon}""
                                    currenttemperature=""{currentTemperature}""
                                    currenttemperaturelabel=""{currentTemperatureLabel}""/>

                                    <buttongroup>   
                                    <button id=""offID"" label=""^commonOff"" action=""command:off"" enabled=""{IsOff}"" visible=""{OffEnabled}""/>
                                    <button id=""coolID"" label=""^commonCool"" action=""command:cool"" enabled=""{IsCool}"" visible=""{CoolEnabled}""/>
                                    <button id=""heatID"" label=""^commonHeat"" action=""command:heat"" enabled=""{IsHeat}"" visible=""{HeatEnabled}""/>
                                    </buttongroup>

                                    <buttongroup>  
                                    <button id=""autoID"" label=""^commonAuto"" action=""command:auto"" enabled=""{IsAuto}"" visible=""{AutoEnabled}""/>
                                    <button id=""dryID"" label=""^commonDry"" icon=""#icHeatingRegular"" action=""command:dry"" enabled=""{IsDry}"" visible=""{DryEnabled}""/>
                                    <button id=""fanID"" label=""^commonFanOnly"" icon=""#icFanOn"" action=""command:fan"" enabled=""{IsFan}"" visible=""{FanEnabled}""/>
                                    </buttongroup>

                                    <buttongroup>  
                                    <button id=""fanautoID"" label=""^uiFanAuto"" action=""command:fanautocmd"" enabled=""{isfanauto}"" visible=""{fanautoenable}""/>
                                    <button id=""fanoffID"" label=""^uiFanOff"" action=""command:fanoffcmd"" enabled=""{isfanoff}"" visible=""{fanoffenable}""/>
                                    <button id=""fanlowID"" label=""^uiFanLow"" action=""command:fanlowcmd"" enabled=""{isfanlow}"" visible=""{fanlowenable}""/>
                                    <button id=""fanmediumlowID"" label=""^uiFanMediumLowShort"" action=""command:fanmediumlowcmd"" enabled=""{isfanmediumlow}"" visible=""{fanmediumlowenable}""/>
                                    </buttongroup>

                                    <buttongroup>  
                                    <button id=""fanmediumID"" label=""^uiFanMedium"" action=""command:fanmediumcmd"" enabled=""{isfanmedium}"" visible=""{fanmediumenable}""/>
                                    <button id=""fanmediumhighID"" label=""^uiFanMediumHighShort"" action=""command:fanmediumhighcmd"" enabled=""{isfanmediumhigh}"" visible=""{fanmediumhighenable}""/>
                                    <button id=""fanhighID"" label=""^uiFanHigh"" action=""command:fanhighcmd"" enabled=""{isfanhigh}"" visible=""{fanhighenable}""/>              
                                    </buttongroup>
                       
                       </controlgroup>                                                   
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the SceneXML.
        /// </summary>
        public static readonly string SceneXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icScenesRegular"" status=""{devicestatus}"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}"" action=""command:Scene""/>
            <layouts>
                <layout id=""MainLayout1"" title=""^uiKnxSceneTitle"" isdefaultlayout=""#true"">

                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the SensorContactXML.
        /// </summary>
        public static readonly string SensorContactXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""{icon}"" status=""{devicestatus}"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}"" action=""command:Pulse""/>
            <layouts>
                <layout id=""MainLayout1"" title=""{dynamicLabel}"" isdefaultlayout=""#true"">
    
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the SensorHumidityXML.
        /// </summary>
        public static readonly string SensorHumidityXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icHumidifying"" status=""{devicestatus}"" navigation=""show:MainLayout1"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""MainLayout1"" title=""^uiHumiditySensorTitle"" isdefaultlayout=""#true"">
                    <controls>
                        <radialgauge id=""radialGuageID"" label=""{radialGaugeLabel}""
                                     radialvalue=""{radialGaugeValue}""
                                     line1label=""{textDisplayLabel1}""
                                     line2label=""^uiHumidityLabel""
                                     line3label=""{textDisplayLabel2}""/>
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the SensorLightXML.
        /// </summary>
        public static readonly string SensorLightXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icFormsVisibilityOnRegular"" status=""{devicestatus}"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}"" action=""command:Pulse""/>
            <layouts>
                <layout id=""MainLayout1"" title=""{dynamicLabel}"" isdefaultlayout=""#true"">

                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";
         
        /// <summary>
        /// Defines the SensorOccupancyXML.
        /// </summary>
        public static readonly string SensorOccupancyXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""{icon}"" status=""{devicestatus}"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}"" action=""command:Action""/>
            <layouts>
                <layout id=""MainLayout1"" title=""^uiDevicesTitle"" isdefaultlayout=""#true"">
                    <controls>

                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the SensorTemperatureXML.
        /// </summary>
        public static readonly string SensorTemperatureXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icClimateRegular"" status=""{devicestatus}"" navigation=""show:MainLayout1"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""MainLayout1"" title=""^uiTemperatureSensorTitle"" isdefaultlayout=""#true"">
                    <controls>
                        <radialgauge id=""radialGuageID"" label=""{radialGaugeLabel}""
                                     radialvalue=""{radialGaugeValue}""
                                     line1label=""{textDisplayLabel1}""
                                     line2label=""^uiTemperatureLabel""
                                     line3label=""{textDisplayLabel2}""
                                     gaugefillcolor=""{fillcolor}""/>
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the ThermostatXML.
        /// </summary>
        public static readonly string ThermostatXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""{modeIcon}"" status=""{devicestatus}"" navigation=""show:MainLayout1"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""MainLayout1"" title=""^uiThermostatTitle"" isdefaultlayout=""#true"">
                    <controls>
                        <controlgroup>
                        <thermostat id=""THID"" title=""{thTitle}""
                                    heatmodeenabled=""{heatModeEnabled}""
                                    coolmodeenabled=""{coolModeEnabled}""
                                    automodeenabled=""{autoModeEnabled}""
                                    temperatureunits=""{temperatureUnits}""
                                    toplefticon=""{modeIcon}""
                                    setpointauto=""{setpointAuto}""
                                    setpointcool=""{setpointCool}""
                                    setpointheat=""{setpointHeat}""
                                    modeicon=""{modeIcon}""
                                    currenttemperature=""{currentTemperature}""
                                    currenttemperaturelabel=""{currentTemperatureLabel}""/>

                           <buttongroup>   
                           <button id=""offID"" label=""^commonOff"" action=""command:off"" enabled=""{IsOff}"" visible=""{OffEnabled}""/>
                           <button id=""coolID"" label=""^commonCool"" action=""command:cool"" enabled=""{IsCool}"" visible=""{CoolEnabled}""/>
                           <button id=""heatID"" label=""^commonHeat"" action=""command:heat"" enabled=""{IsHeat}"" visible=""{HeatEnabled}""/>
                           </buttongroup>

                           <button id=""autoID"" label=""^commonAuto"" action=""command:auto"" enabled=""{IsAuto}"" visible=""{AutoEnabled}""/>

                           <button id=""HvacAutoModeToggle"" label=""^uiSelectHvacModes"" action=""command:hvacModes"" visible=""{IsHvacModeSupported}""/>

                           <buttongroup>     
                           <button id=""HvacComfort"" label=""^commonComfort"" icon=""#icRemoteButtonBlue"" action=""command:hvaccomfort"" enabled=""{IsHvacComfort}"" visible=""{IsHvacMode}""/> 
                           <button id=""HvacEconomy"" label=""^commonEconomy"" icon=""#icRemoteButtonGreen"" action=""command:hvaceconomy"" enabled=""{IsHvacEconomy}"" visible=""{IsHvacMode}""/>
                           </buttongroup>

                           <buttongroup>  
                           <button id=""HvacStandby"" label=""^commonStandby"" icon=""#icRemoteButtonYellow"" action=""command:hvacstandby"" enabled=""{IsHvacStandby}"" visible=""{IsHvacMode}""/> 
                           <button id=""HvacProtection"" label=""^commonProtection"" icon=""#icRemoteButtonRed"" action=""command:hvacprotect"" enabled=""{IsHvacProtection}"" visible=""{IsHvacMode}""/>
                           </buttongroup>

                       </controlgroup>
                 
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";
        
        /// <summary>
        /// Defines the WindowCoveringXMLAdvanced.
        /// </summary>
        public static readonly string WindowCoveringXMLAdvanced =
            @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icShadesSemiOpen"" status=""{devicestatus}""  navigation=""show:advancedLayout"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""advancedLayout"" title=""{dynamicLabel1}"" isdefaultlayout=""#true"">
                    <controls>
                        <controlgroup>
                        
                        <buttongroup>   
                        <button id=""WindowCoveringOpenLiftID"" label=""^commonOpen"" action=""command:OpenLift"" visible=""{liftenabled}"" />
                        <button id=""WindowCoveringStopLiftID"" label=""^commonStop"" action=""command:StopLift"" visible=""{liftenabled}"" />
                        <button id=""WindowCoveringCloseLiftID"" label=""^commonClose"" action=""command:CloseLift"" visible=""{liftenabled}"" />
                        </buttongroup>

                        <segmentedslider id=""segmentedslidertargetid1"" label=""{targetLiftLabel}"" value=""{targetLift}"" visible=""{liftenabled}"" />

                        <buttongroup>   
                        <button id=""ID1"" icon=""#icShadesOpen"" action=""command:lift0"" visible=""{liftenabled}""/>
                        <button id=""ID2"" label=""25"" action=""command:lift25"" visible=""{liftenabled}""/>
                        <button id=""ID3"" label=""50""  icon=""#icShadesSemiOpen"" action=""command:lift50"" visible=""{liftenabled}""/>
                        <button id=""ID4"" label=""75"" action=""command:lift75"" visible=""{liftenabled}""/>
                        <button id=""ID5"" icon=""#icShadesClosed"" action=""command:lift100"" visible=""{liftenabled}""/>
                        </buttongroup>                      

                        <segmentedslider id=""segmentedslidertargetid2"" label=""{targetTiltLabel}"" value=""{targetTilt}"" visible=""{tiltenabled}""/>

                        <buttongroup>   
                        <button id=""ID6"" icon=""#icShadesOpen"" action=""command:tilt0"" visible=""{tiltenabled}""/>
                        <button id=""ID7"" label=""25""  icon=""#icShadesSemiOpen"" action=""command:tilt25"" visible=""{tiltenabled}""/>
                        <button id=""ID8"" label=""50""  icon=""#icShadesSemiOpen"" action=""command:tilt50"" visible=""{tiltenabled}""/>
                        <button id=""ID9"" label=""75"" icon=""#icShadesSemiOpen"" action=""command:tilt75"" visible=""{tiltenabled}""/>
                        <button id=""ID10"" icon=""#icShadesClosed"" action=""command:tilt100"" visible=""{tiltenabled}""/>
                        </buttongroup>

                        </controlgroup> 
                    </controls>
                </layout>
                </layouts>
            <alerts></alerts>
        </uidefinition>";
        /// <summary>
        /// Defines the WindowCoveringXMLBasic.
        /// </summary>

        public static readonly string WindowCoveringXMLBasic =
       @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon = ""#icShadesSemiOpen"" status=""{devicestatus}""  navigation=""show:basicLayout"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""basicLayout"" title=""{dynamicLabel1}"" isdefaultlayout=""#true"">
                    <controls>
                        <controlgroup>
                        
                        <buttongroup>   
                            <button id=""WindowCoveringOpenLiftID"" label=""^commonOpen"" action=""command:OpenLift"" visible=""{liftenabled}"" />
                            <button id=""WindowCoveringStopLiftID"" label=""^commonStop"" action=""command:StopLift"" visible=""{liftenabled}"" />
                            <button id=""WindowCoveringCloseLiftID"" label=""^commonClose"" action=""command:CloseLift"" visible=""{liftenabled}"" />
                        </buttongroup>

                        <buttongroup>   
                            <button id=""ID2"" label=""25""  icon=""#icShadesSemiOpen"" action=""command:lift25"" visible=""{percentenabled}""/>
                            <button id=""ID3"" label=""50""  icon=""#icShadesSemiOpen"" action=""command:lift50"" visible=""{percentenabled}""/>
                            <button id=""ID4"" label=""75"" icon=""#icShadesSemiOpen"" action=""command:lift75"" visible=""{percentenabled}""/>
                        </buttongroup>

                        </controlgroup> 
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the GenericDeviceXMLSingle.
        /// </summary>
        public static readonly string GenericDeviceXMLSingle =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icGenericDeviceOn"" status=""{devicestatus}"" navigation=""show:groupLayout"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""groupLayout"" title=""{dynamicLabel}"" isdefaultlayout=""#true"">
                    <controls>
        
                        <button id=""ID1"" label=""{discStatus1}"" action=""command:Pulse2"" visible=""{discVisible1}""/>
                        <button id=""ID2"" label=""{discStatus2}"" action=""command:Pulse2"" visible=""{discVisible2}""/>
                        <button id=""ID3"" label=""{discStatus3}"" action=""command:Pulse2"" visible=""{discVisible3}""/>
                        <button id=""ID4"" label=""{discStatus4}"" action=""command:Pulse2"" visible=""{discVisible4}""/>
                        <button id=""ID5"" label=""{discStatus5}"" action=""command:Pulse2"" visible=""{discVisible5}""/>
                        <button id=""ID6"" label=""{discStatus6}"" action=""command:Pulse2"" visible=""{discVisible6}""/>
        
                        <button id=""ID7"" label=""{devicestatus}"" action=""command:Pulse1"" visible=""{labelVisible}""/>
        
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";
        
        /// <summary>
        /// Defines the GenericDeviceXMLGrouped.
        /// </summary>
        public static readonly string GenericDeviceXMLGrouped =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icGenericDeviceOn"" status=""{devicestatus}"" navigation=""show:groupLayout"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""groupLayout"" title=""{dynamicLabel}"" isdefaultlayout=""#true"">
                    <controls>
        
                        <controlgroup>
                            <button id=""ID1"" label=""{discStatus1}"" action=""command:Pulse2"" visible=""{discVisible1}""/>
                            <button id=""ID2"" label=""{discStatus2}"" action=""command:Pulse2"" visible=""{discVisible2}""/>
                            <button id=""ID3"" label=""{discStatus3}"" action=""command:Pulse2"" visible=""{discVisible3}""/>
                            <button id=""ID4"" label=""{discStatus4}"" action=""command:Pulse2"" visible=""{discVisible4}""/>
                            <button id=""ID5"" label=""{discStatus5}"" action=""command:Pulse2"" visible=""{discVisible5}""/>
                            <button id=""ID6"" label=""{discStatus6}"" action=""command:Pulse2"" visible=""{discVisible6}""/>
                        </controlgroup>
        
                        <button id=""ID7"" label=""{devicestatus}"" action=""command:Pulse1"" visible=""{labelVisible}""/>
        
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the FanDeviceXML.
        /// </summary>
        public static readonly string FanDeviceXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icFanOn"" status=""{devicestatus}"" navigation=""show:MainLayout1"" showinhomepage=""{visibleInHome}"" showinroompage=""{visibleInRoom}""/>
            <layouts>
                <layout id=""MainLayout1"" title=""{dynamicLabel}"" isdefaultlayout=""#true"">
                    <controls>
                        <controlgroup>

                            <button id=""fanautoID"" label=""^uiFanAuto"" icon=""#icFanOn"" action=""command:fanautocmd"" enabled=""{isfanauto}"" visible=""{fanautoenable}""/>
                            <button id=""fanoffID"" label=""^uiFanOff"" icon=""#icFanOff"" action=""command:fanoffcmd"" enabled=""{isfanoff}"" visible=""{fanoffenable}""/>
                            <button id=""fanlowID"" label=""^uiFanLow"" icon=""#icFanOn"" action=""command:fanlowcmd"" enabled=""{isfanlow}"" visible=""{fanlowenable}""/>
                            <button id=""fanmediumlowID"" label=""^uiFanMediumLow"" icon=""#icFanOn"" action=""command:fanmediumlowcmd"" enabled=""{isfanmediumlow}"" visible=""{fanmediumlowenable}""/>
                            <button id=""fanmediumID"" label=""^uiFanMedium"" icon=""#icFanOn"" action=""command:fanmediumcmd"" enabled=""{isfanmedium}"" visible=""{fanmediumenable}""/>
                            <button id=""fanmediumhighID"" label=""^uiFanMediumHigh"" icon=""#icFanOn"" action=""command:fanmediumhighcmd"" enabled=""{isfanmediumhigh}"" visible=""{fanmediumhighenable}""/>
                            <button id=""fanhighID"" label=""^uiFanHigh"" icon=""#icFanOn"" action=""command:fanhighcmd"" enabled=""{isfanhigh}"" visible=""{fanhighenable}""/>              

                        </controlgroup> 
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";

        /// <summary>
        /// Defines the DefaultContainerXML.
        /// </summary>
        public static readonly string DefaultContainerXML =
    @"<?xml version=""1.0"" encoding=""UTF-8""?>
        <uidefinition xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition.xsd""><version ver=""3.0""/>
            <tile icon=""#icGroup"" status=""^uiAddDevicesStatus"" showinhomepage=""#false"" showinroompage=""#true"" navigation=""show:groupLayout"" />
            <layouts>
                <layout id=""groupLayout"" title=""^uiAwaitingDevicesTitle"" isdefaultlayout=""#true"">
                    <controls>
                        <button id=""ID1"" label=""^uiAddDevicesPrompt"" action=""command:Pulse""/>
                    </controls>
                </layout>
            </layouts>
            <alerts></alerts>
        </uidefinition>";
    }
}

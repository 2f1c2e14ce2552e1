/*
 * Collects regrouping requests for window-covering devices, keyed by driver and container number,
 * and then replays them. A two-second debounce timer merges bursts of requests, so each container
 * keeps at most one pending request. A flush takes a snapshot of the queue under a lock and
 * handles each entry one at a time, while a semaphore lets only one flush run at once. A "new"
 * request builds or refreshes the container entity and "order" refreshes an existing one; "leave"
 * and "standalone" rebuild the old container, or remove it once no devices are left in it.
 * Container UI is made by merging the extension UI XML of each member device into one document,
 * and each control's id, actions and bindings are rewritten to per-container keys that are
 * registered in Settings maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VELLERA;
using Crestron.DeviceDrivers.SDK;
using System.Xml.Linq;


 /// <summary>
 /// Container Manager Helper
 /// </summary>
 
 public static class ContainerManager
 {
     /// <summary>
     /// Pending requests keyed "A{driverId}SHD{n}", so a container holds at most one entry; each
     /// value keeps the numbers and transition of the request that won the merge. Read and written
     /// only while _timerLock is held.
     /// </summary>
     private static readonly Dictionary<string, (int newNum, int oldNum, string driverId, string transition)> _queuedRequests = new Dictionary<string,(int newNum, int oldNum, string driverId, string transition)>();

     /// <summary>
     /// Guards both _queuedRequests and _rateLimitTimer, so an enqueue can never add to the queue
     /// between a flush's snapshot and its Clear.
     /// </summary>
     private static readonly object _timerLock = new object();

     /// <summary>
     /// One-shot debounce timer: null while nothing is pending, created by the first enqueue, and
     /// disposed and set back to null by each flush.
     /// </summary>
     private static Timer _rateLimitTimer;

     /// <summary>
     /// Debounce delay in milliseconds; every enqueue restarts the countdown, so a flush fires 2000
     /// ms after the last request of a burst.
     /// </summary>
     private static readonly int RateLimitDelay = 2000;

     /// <summary>
     /// Count of one, so at most one flush runs at a time; a timer flush and a direct call to
     /// FlushPendingContainerBuildsAsync wait for each other.
     /// </summary>
     private static readonly SemaphoreSlim _containerBuildSemaphore = new SemaphoreSlim(1, 1);

    private static void LogDebug(string message)
        {
            VELLERA.MyLogger.LogDebug("Container", message);
        }

     /// <summary>
     /// Records a request and returns at once, leaving the work to the timer flush. The key uses
     /// the container that will be affected: for transitionType "leave", newContainerNum 0,
     /// oldContainerNum 5 and driverId "7", the key is "A7SHD5". Requests whose target is outside
     /// 1–30, or whose driverId is blank, are only logged and dropped.
     /// </summary>
     public static void EnqueueDeviceGrouping(int newContainerNum, int oldContainerNum, string driverId, string transitionType)
     {

            int targetContainerNum;

            // A null or blank transitionType takes the else branch and is keyed by the new number,
            // then defaults to "order" below.
            if (transitionType == "leave" || transitionType == "standalone")
            {
                targetContainerNum = oldContainerNum;
            }
            else
            {
                targetContainerNum = newContainerNum;
            }

            // The same 1–30 range is checked again in the "order" branch of HandleDeviceGrouping.
            if (targetContainerNum < 1 || targetContainerNum > 30)
            {
                LogDebug($"[CONTAINER][QUEUE][SKIP] Invalid target container. " +
                         $"transitionType={transitionType}, new={newContainerNum}, old={oldContainerNum}");
                return;
            }

            if (string.IsNullOrWhiteSpace(driverId))
            {
                LogDebug("[CONTAINER][QUEUE][SKIP] driverId is empty.");
                return;
            }

            // Must run before the merge, because GetHigherPriorityTransition only accepts the four
            // known names.
            if (string.IsNullOrWhiteSpace(transitionType))
                transitionType = "order";

            string containerKey = $"A{driverId}SHD{targetContainerNum}";

            lock (_timerLock)
            {
                // The stronger transition wins, and its container numbers go with it. For an
                // existing "order" and an incoming "new", the numbers come from the incoming "new"
                // request. For an existing "new" and an incoming "order", the existing entry stays
                // unchanged. When both have the same transition, the comparison below is true, so
                // the incoming numbers replace the older ones.
                if (_queuedRequests.TryGetValue(containerKey, out var existing))
                {
                    string mergedTransition = GetHigherPriorityTransition(
                        existing.transition,
                        transitionType
                    );

                    _queuedRequests[containerKey] = (
                        newNum: mergedTransition == transitionType ? newContainerNum : existing.newNum,
                        oldNum: mergedTransition == transitionType ? oldContainerNum : existing.oldNum,
                        driverId: driverId,
                        transition: mergedTransition
                    );

                    LogDebug(
                        $"[CONTAINER][QUEUE][MERGE] ContainerId=[{containerKey}], " +
                        $"Existing=[{existing.transition}], " +
                        $"Incoming=[{transitionType}], " +
                        $"Chosen=[{mergedTransition}]"
                    );
                }
                else
                {
                    _queuedRequests[containerKey] = (
                        newNum: newContainerNum,
                        oldNum: oldContainerNum,
                        driverId: driverId,
                        transition: transitionType
                    );

                    LogDebug(
                        $"[CONTAINER][QUEUE][ADD] ContainerId=[{containerKey}], " +
                        $"transition=[{transitionType}], new=[{newContainerNum}], old=[{oldContainerNum}]"
                    );
                }

                // Change pushes the due time back on every call; the Infinite period keeps the
                // timer one-shot.
                if (_rateLimitTimer == null)
                    _rateLimitTimer = new Timer(RateLimitTimerCallback, null, RateLimitDelay, Timeout.Infinite);
                else
                    _rateLimitTimer.Change(RateLimitDelay, Timeout.Infinite);
            }
        }

         /// <summary>
         /// Declared async void to match the TimerCallback signature. The catch matters because an
         /// exception leaving an async void method is rethrown on the thread pool instead of
         /// reaching a caller.
         /// </summary>
         private static async void RateLimitTimerCallback(object state)
        {
            try
            {
                await FlushPendingContainerBuildsAsync("RateLimitTimer");
            }
            catch (Exception ex)
            {
                LogDebug($"[CONTAINER][RATE_LIMIT][ERROR] {ex}");
            }
        }

     
        /// <summary>
        /// Ranks new 4, leave 3, standalone 2, order 1; on a tie the existing value is returned.
        /// Both arguments must be one of these four keys, or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private static string GetHigherPriorityTransition(string existing, string incoming)
        {
            var priority = new Dictionary<string, int>
            {
                { "new", 4 },
                { "leave", 3 },
                { "standalone", 2 },
                { "order", 1 }
            };

            return priority[incoming] > priority[existing] ? incoming : existing;
        }

        /// <summary>
        /// Public, so callers can force a flush without waiting for the timer; reason only appears
        /// in the logs. Requests that arrive during a flush go into the now-empty queue and start a
        /// new timer, and that next flush waits on the semaphore until this one releases it.
        /// </summary>
        public static async Task FlushPendingContainerBuildsAsync(string reason)
        {
            await _containerBuildSemaphore.WaitAsync();

            try
            {
                Dictionary<string, (int newNum, int oldNum, string driverId, string transition)> toProcess;

                lock (_timerLock)
                {
                    // Disposing the timer here stops an already-scheduled tick from starting a
                    // second flush of work this flush has taken; the next enqueue creates a new
                    // timer.
                    if (_rateLimitTimer != null)
                    {
                        try { _rateLimitTimer.Dispose(); } catch { }
                        _rateLimitTimer = null;
                    }

                    // The copy and the Clear happen inside the same lock, so no request can be
                    // lost or handled twice.
                    toProcess = new Dictionary<string, (int,int,string,string)>(_queuedRequests);
                    _queuedRequests.Clear();
                }

                LogDebug(
                    $"[CONTAINER][FLUSH_BUILDS][START] " +
                    $"Reason=[{reason}], Count=[{toProcess.Count}]"
                );

                foreach (var kvp in toProcess)
                {
                    var item = kvp.Value;

                    LogDebug(
                        $"[CONTAINER][FLUSH_BUILDS][ITEM] " +
                        $"ContainerKey=[{kvp.Key}], " +
                        $"transition=[{item.transition}], " +
                        $"new=[{item.newNum}], " +
                        $"old=[{item.oldNum}]"
                    );

                    // Each entry is awaited before the next one starts, so one container's
                    // Settings writes and entity refresh finish before another container is
                    // touched.
                    await HandleDeviceGrouping(
                        newContainerNum: item.newNum,
                        oldContainerNum: item.oldNum,
                        driverId: item.driverId,
                        transitionType: item.transition
                    );

                    await Task.Delay(20);
                }

                LogDebug($"[CONTAINER][FLUSH_BUILDS][DONE] Reason=[{reason}]");
            }
            finally
            {
                _containerBuildSemaphore.Release();
            }
        }

 


     /// <summary>
     /// Handles one request according to its transition. "new" is the only case that breaks out of
     /// the switch into the build code at the end, which creates the entity if it is missing.
     /// "order" only refreshes an entity that already exists. "leave" and "standalone" hand the old
     /// container to CleanupOldContainer and ignore its bool result. The "new" path does not check
     /// newContainerNum here; only EnqueueDeviceGrouping range-checks it for queued requests.
     /// </summary>
     public static async Task HandleDeviceGrouping(
    int newContainerNum,
    int oldContainerNum,
    string driverId,
    string transitionType)
    {
        // The logged container id uses newContainerNum even for leave and standalone, which
        // actually act on the old number.
        LogDebug($"[CONTAINER][BUILD][START] container=[A{driverId}SHD{newContainerNum}], " +
                $"transition=[{transitionType}], new=[{newContainerNum}], old=[{oldContainerNum}]");

        string newContainerId;

        switch (transitionType)
        {
            case "new":
                {
                    newContainerId = $"A{driverId}SHD{newContainerNum}";
                    LogDebug($"[NEW] Proceed with new container creation or UI update containerId - {newContainerId}");
                    // This break is the only way to reach the code after the switch.
                    break; // Proceed to general logic if needed
                }

            // The leave and standalone branches differ only in the method string, which
            // CleanupOldContainer uses only in its log text.
            case "leave":

                LogDebug($"[LEAVE] Device from oldContainerNum {oldContainerNum}");

                await CleanupOldContainer(
                    oldContainerId: $"A{driverId}SHD{oldContainerNum}",
                    oldContainerNum: oldContainerNum,
                    method: "leave",
                    driverId: driverId
                );

                return;

            case "standalone":
                LogDebug($"[STANDALONE] Device from oldContainerNum {oldContainerNum}");

                await CleanupOldContainer(
                    oldContainerId: $"A{driverId}SHD{oldContainerNum}",
                    oldContainerNum: oldContainerNum,
                    method: "standalone",
                    driverId: driverId
                );

                return;

            case "order":
                // For ordering, rebuild the container with its devices in their current order
                string ContainerId = $"A{driverId}SHD{newContainerNum}";

                if (newContainerNum < 1 || newContainerNum > 30)
                {
                LogDebug($"[SKIP] Invalid container level: {newContainerNum} for driver: {driverId}");
                return;
                }

                // Devices are cast to dynamic, so InstanceDriverId, ControllerId and
                // DynamicLabelLift are resolved at runtime.
                var allDevices = EntityWindowCovering.GetAllDevices().Cast<dynamic>().ToList();
                var remainingDevices = allDevices
                    .Where(d =>
                    {
                        // A device with no stored level counts as 0, which never matches a valid
                        // 1–30 container.
                        int level = Settings.GetContainerLevel(d.InstanceDriverId, d.ControllerId) ?? 0;
                        LogDebug($"[FILTER] Device: {d.DynamicLabelLift}, Level: {level}, Expected: {newContainerNum}");
                        return d.InstanceDriverId == driverId && level == newContainerNum;
                    })
                    .OrderBy(d =>
                    {
                        int? order = Settings.GetContainerOrder(d.InstanceDriverId, d.ControllerId);
                        // A missing order or an order of 0 becomes 30, which sorts unordered
                        // devices last. For example, orders 2, none and 1 give positions 2, 30 and
                        // 1, sorted to 1, 2, 30; OrderBy is stable, so ties keep the order from
                        // GetAllDevices.
                        int position = order.HasValue && order.Value != 0 ? order.Value : 30;
                        LogDebug($"[ORDERING] Device: {d.DynamicLabelLift}, Order: {position}");
                        return position;
                    })
                    .ToList();

                // When no device is left at this level, nothing is rebuilt or removed here;
                // removal happens only in CleanupOldContainer.
                if (remainingDevices.Any())
                {
                    LogDebug($"[RE-ORDER] num:{newContainerNum} Total device count: {remainingDevices.Count}");

                    // Build updated XML
                    string updatedXml = await BuildAggregatedXml(remainingDevices, ContainerId, newContainerNum, driverId);

                    // "order" never creates an entity; when GetDevice returns null, only the
                    // Settings writes above take effect.
                    EntityContainer container = EntityContainer.GetDevice(ContainerId);                   
                    if (container is not null)
                    {
                        await container?.UpdateXmlAndRefresh(ContainerId, remainingDevices);
                    }
                }
                return;

            default:
                LogDebug($"[ERROR] Unknown transition type '{transitionType}'");
                return;
        }

        // NOTE - This is only reached for the "new" transition
        // =============================================
        // STEP 1: Get devices for the NEW container
        // =============================================
        var allDevicesOfType = EntityWindowCovering.GetAllDevices().Cast<dynamic>().ToList();
        // Uses the same membership and ordering rules as the "order" branch; a null level is never
        // equal to newContainerNum, so devices with no stored level are left out.
        var devicesInGroup = allDevicesOfType
            .Where(d => 
                d.InstanceDriverId == driverId
                && Settings.GetContainerLevel(d.InstanceDriverId, d.ControllerId) == newContainerNum)
            .OrderBy(d =>
            {
                int? order = Settings.GetContainerOrder(d.InstanceDriverId, d.ControllerId);
                return order.HasValue && order.Value != 0 ? order.Value : 30;
            })
            .ToList();

        // An empty group creates no entity and leaves an existing one unchanged.
        if (!devicesInGroup.Any())
        {
            LogDebug($"[NOTICE] No devices found in Container {newContainerNum}. Skipping UI build.");
            return;
        }

        // Build XML for the NEW container
        string generatedXml = await BuildAggregatedXml(devicesInGroup, newContainerId, newContainerNum, driverId);

        // An empty string is how BuildAggregatedXml reports that building the document threw.
        if (string.IsNullOrEmpty(generatedXml))
        {
            LogDebug($"[ERROR] generatedXml Failed to Complete'");
            return;
        }        

        // Create/update the container device
        var existingContainer = EntityContainer.GetDevice(newContainerId);

        // A new entity is registered with the platform before its first UpdateXmlAndRefresh; an
        // existing entity is only refreshed.
        if (existingContainer is null)
        {
            var _entity = new EntityContainer(newContainerId, driverId);
            Platform.GetInstance(driverId).AddDevice(
                newContainerId,
                Definitions.DeviceUxCategory.Shade,
                "container",
                "KNX",
                250,
                _entity
            );

            await _entity.UpdateXmlAndRefresh(newContainerId, devicesInGroup);
        }
        else
        {
            await existingContainer.UpdateXmlAndRefresh(newContainerId, devicesInGroup);
        }

        // Logs the state of all devices, not only this container's.
        DebugContainerState(newContainerId);
    }






     /// <summary>
/// Cleans up an old container - rebuilds if other devices remain, removes if empty
/// </summary>
/// <param name="oldContainerId">Old container's device ID</param>
/// <param name="oldContainerNum">Old container number</param>
/// <param name="method">Movement method: "leave", "standalone", "reorder"</param>
/// <returns>True if cleanup succeeded</returns>
private static async Task<bool> CleanupOldContainer(string oldContainerId, int oldContainerNum, string method, string driverId)
{
    // Returns false for blank ids, a failed XML rebuild or any exception, and true otherwise,
    // including when the entity is missing but the Settings writes succeeded.
    try
    {
        if (string.IsNullOrWhiteSpace(oldContainerId) || string.IsNullOrWhiteSpace(driverId))
        {
            LogDebug($"[CONTAINER][CLEANUP][ERROR] Invalid containerId or driverId. ContainerId=[{oldContainerId}], DriverId=[{driverId}]");
            return false;
        }

        // Check for remaining devices in old container
        var allDevices = EntityWindowCovering.GetAllDevices().Cast<dynamic>().ToList();
        // Membership is the device's stored level, as read through Settings, so only devices whose
        // level still equals oldContainerNum count as remaining.
        var remainingDevices = allDevices
            .Where(d => 
            d.InstanceDriverId == driverId 
            && Settings.GetContainerLevel(d.InstanceDriverId, d.ControllerId) == oldContainerNum)
            .OrderBy(d =>
            {
                int? order = Settings.GetContainerOrder(d.InstanceDriverId, d.ControllerId);
                return order.HasValue && order.Value != 0 ? order.Value : 30;
            })
            .ToList();

        LogDebug(
            $"[CONTAINER][CLEANUP][START] " +
            $"Method=[{method}], ContainerId=[{oldContainerId}], " +
            $"ContainerNum=[{oldContainerNum}], Remaining=[{remainingDevices.Count}]"
        );
                
         
        // Looked up once and used by both the rebuild path and the removal path; it may be null in
        // either.
        var container = EntityContainer.GetDevice(oldContainerId);        

        // When devices remain, the container is rebuilt from them in their stored order instead of
        // being removed.
        if (remainingDevices.Any())
        {
            string updatedXml = await BuildAggregatedXml(remainingDevices, oldContainerId, oldContainerNum, driverId);

            if (string.IsNullOrWhiteSpace(updatedXml))
            {
                LogDebug($"[CONTAINER][CLEANUP][ERROR] Failed to rebuild XML for [{oldContainerId}].");
                return false;
            }

            // With no entity, the Settings writes from BuildAggregatedXml still stand and the
            // method still returns true.
            if (container is not null)
            {
                await container.UpdateXmlAndRefresh(oldContainerId, remainingDevices);
                LogDebug($"[CONTAINER][CLEANUP][REBUILT] ContainerId=[{oldContainerId}], " +
                        $"Remaining=[{remainingDevices.Count}]");
            }
            else
            {
                LogDebug($"[CONTAINER][CLEANUP][SKIP] Container entity not found for rebuild. " +
                        $"ContainerId=[{oldContainerId}]");
            }

            DebugContainerState(oldContainerId);
            return true;
        }

        // Teardown order: Settings variables, the entity's dynamic mappings, Dispose, the
        // EntityContainer registry, then the platform.
        LogDebug($"[CONTAINER][CLEANUP][EMPTY] Removing empty container [{oldContainerId}].");

        // Remove per-device Settings variables for this container.
       Settings.DisposeContainerVariables(oldContainerId);    

        // Remove entity from driver container runtime first.
        if (container is not null){
            container.DisposeDynamicMappings(oldContainerId);
            // A failing Dispose is only logged, so the container is still removed from the
            // registry and the platform.
            try
            {
                container.Dispose();
            }
            catch (Exception ex)
            {
                LogDebug(
                    $"[CONTAINER][CLEANUP][DISPOSE_WARNING] " +
                    $"ContainerId=[{oldContainerId}], Error=[{ex.Message}]"
                );
            }
        }

        EntityContainer.RemoveDevice(oldContainerId);

        // A null platform only skips removal from the platform and is logged; the method still
        // returns true.
        Platform platform = Platform.GetInstance(driverId);

        if (platform is not null)
        {
            // Remove from platform (UI/control registry)
            platform.RemoveDevice(oldContainerId);

            LogDebug($"[CONTAINER][CLEANUP][REMOVED] " +
                    $"ContainerId=[{oldContainerId}] removed from platform and runtime registry.");
        }
        else
        {
            LogDebug($"[CONTAINER][CLEANUP][PLATFORM_MISSING] " +
                    $"DriverId=[{driverId}], ContainerId=[{oldContainerId}]");
        }


        DebugContainerState(oldContainerId);
        return true;
    }
    catch (Exception ex)
    {
        // Any exception is logged with its full details and reported as false; it is never
        // rethrown to HandleDeviceGrouping.
        LogDebug($"[CONTAINER][CLEANUP][ERROR] ContainerId=[{oldContainerId}], Error=[{ex}]");
        return false;
    }
}

    // Per-container debug helper - minimal logging for a single container
    public static void DebugContainerState(string containerId)
    {
        // containerId is used only as a label in the log; every device is listed, grouped by
        // stored level.
        var allDevices = EntityWindowCovering.GetAllDevices().Cast<dynamic>().ToList();

        // Devices with no stored level form a group with a null key, which OrderBy places before
        // the numbered groups.
        var groupedByContainer = allDevices
        .GroupBy(d => Settings.GetContainerLevel(d.InstanceDriverId, d.ControllerId))
        .OrderBy(g => g.Key);
        
        foreach (var contGroup in groupedByContainer)
        {
            LogDebug($"[DEBUG] DebugContainerState {containerId} {contGroup.Key} - {contGroup.Count()} device(s)");
            
            // Show device details within each container
            foreach (var device in contGroup)
            {
                // UI Length is 0 when a device has no extension UI definition.
                LogDebug($"[NOTICE]    {device.ControllerId}, UI Length: {device.ExtensionUiDefinition?.Length ?? 0}");
            }
        }
    }


/// <summary>
/// Builds aggregated XML for all devices in a container
/// CENTRALIZED GENERATION FUNCTIONS ONLY
/// </summary>
/// <param name="devicesInGroup">List of devices to aggregate</param>
/// <param name="containerId">Container device ID</param>
/// <param name="containerNum">Container number</param>
/// <returns>Generated XML string</returns>
private static async Task<string> BuildAggregatedXml(
    List<dynamic> devicesInGroup,
    string containerId,
    int containerNum,
    string driverId)
{
    // Dynamic container method
    // New container setting map
    Settings.DisposeContainerVariables(containerId);

    // Filled only after the DisposeContainerVariables call above, so the ids and bindings that
    // ExtractDeviceControls registers for this build come after that disposal.
    var allControls = new List<XElement>();

    // Controls are added in the list's order, so the containers show devices in their sorted
    // order.
    foreach (var device in devicesInGroup)
    {
        var deviceControls = ExtractDeviceControls(device, containerNum, driverId);
        allControls.AddRange(deviceControls);
    }

    // =====================================================
    // Container Display modification
    // =====================================================

    // Create the single shared container control group
    XElement oneControlGroup = new XElement("controlgroup", allControls);
    

    // Called after every device's controls have been extracted, so the header's button and label
    // ids come after those of the device controls; for two or fewer devices there is no header and
    // no ids are used.
    XElement headerControlGroup = GenerateHeaderControlGroup(devicesInGroup.Count, containerNum, driverId);

    // Create final structure with header button group and content control group stacked vertically
    var controlsSection = new List<XElement>();
    if (headerControlGroup != null)
        controlsSection.Add(headerControlGroup);
    controlsSection.Add(oneControlGroup);


    try
    {
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

        // A single tile that opens "groupLayout", whose controls are the optional header group
        // followed by one controlgroup holding every device's controls.
        XDocument doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement("uidefinition",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XAttribute(xsi + "noNamespaceSchemaLocation",
                    "https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd"),
                new XElement("version", new XAttribute("ver", "3.0")),
                new XElement("tile",
                    new XAttribute("icon", "#icShadesSemiOpen"),
                    new XAttribute("status", "Group"),
                    new XAttribute("navigation", "show:groupLayout"),
                    new XAttribute("showinhomepage", "{visibleInHome}"),
                    new XAttribute("showinroompage", "{visibleInRoom}")
                ),
                new XElement("layouts",
                    new XElement("layout",
                        new XAttribute("id", "groupLayout"),
                        new XAttribute("title", "Shades Group"),
                        new XAttribute("isdefaultlayout", "#true"),
                        new XElement("controls", controlsSection)
                    )
                ),
                new XElement("alerts", string.Empty)
            )
        );

        // XDocument.ToString leaves out the XML declaration, so it is added in front here.
        string finalXml = doc.Declaration?.ToString() + doc.ToString();

        // Apply tile visibility based on Settings toggles
        bool visibleInHome = Settings.GetTileHomeVisibility(driverId, containerId) ?? false;
        // When no setting is stored, the tile is hidden on the home page and shown on the room
        // page; both flags are passed with the XML to ApplyTileVisibility.
        bool visibleInRoom = Settings.GetTileRoomVisibility(driverId, containerId) ?? true;
        finalXml = SharedUiXmlManager.ApplyTileVisibility(finalXml, visibleInHome, visibleInRoom);

        // The XML is stored only when building succeeded; an exception stores nothing and returns
        // an empty string.
        Settings.SetExtensionUiDefinition(containerId, finalXml);
        return finalXml;
    }
    catch (Exception ex)
    {
        LogDebug($"[ERROR] Failed to generate XML for Container {containerNum}: {ex.Message}");
        return string.Empty;
    }
}





/// <summary>
/// Builds two button groups for containers with more than two devices: labelled Open All, Stop All
/// and Close All buttons, followed by three icon-only buttons. All six send plain openall, stopall
/// and closeall commands, which are not rewritten through ContainerCommandMap. Each call takes
/// three button ids and three label ids from this container's counters.
/// </summary>
private static XElement GenerateHeaderControlGroup(int count, int containerNum, string driverId)
{
    if (count <= 2)
        return null;

    // originally used just driverId to identify unique container, now using whole thing
    var containerId = $"A{driverId}SHD{containerNum}";


    // =====================================================
    // Build header controlgroup with buttongroup shells
    // =====================================================
    XElement headerControlGroup = new XElement("controlgroup");

    // FIRST: Action buttons (Open/Stop/Close All)
    XElement actionButtonGroup = new XElement("buttongroup");
    var actionCommands = new[]
    {
        new { Label = "Open All",  Command = "openall" },
        new { Label = "Stop All",  Command = "stopall" },
        new { Label = "Close All", Command = "closeall" }
    };

    foreach (var cmd in actionCommands)
    {
        // The button id counter is per container, so the header ids carry on from where the device
        // controls stopped.
        var idButton = Settings.GetNextButtonId(containerNum);

        var button = new XElement("button",
            new XAttribute("id", idButton),
            new XAttribute("label", cmd.Label),
            new XAttribute("action", "command:" + cmd.Command)
        );

        actionButtonGroup.Add(button);
    }

    headerControlGroup.Add(actionButtonGroup);

    // SECOND: Icon-only toggle buttons
    XElement iconToggleGroup = new XElement("buttongroup");
    var iconCommands = new[]
    {
        new { Icon = "#icShadesOpen",       Command = "openall" },
        new { Icon = "#icShadesSemiOpen",   Command = "stopall" },
        new { Icon = "#icShadesClosed",     Command = "closeall" }
    };

    foreach (var ic in iconCommands)
    {
        var idLabel = Settings.GetNextLabelId(containerNum);

        var iconButton = new XElement("button",
            new XAttribute("id", idLabel),
            new XAttribute("icon", ic.Icon),
            new XAttribute("label", ""),
            new XAttribute("action", "command:" + ic.Command)
        );

        iconToggleGroup.Add(iconButton);
    }

    headerControlGroup.Add(iconToggleGroup);

    return headerControlGroup;
}




/// <summary>
/// Copies the controls from each controlgroup in one device's extension UI definition. It gives
/// each copy a new per-container id and rewrites its command and brace bindings to container-scoped
/// keys in Settings maps. Only the children of each rebuilt controlgroup are returned, so the
/// groups are flattened into the caller's single controlgroup.
/// </summary>
private static IEnumerable<XElement> ExtractDeviceControls(dynamic device, int containerNum, string driverId)
{
    var controls = new List<XElement>();

    try
    {
        string rawXml = device.ExtensionUiDefinition;
        // A null or malformed definition throws into the catch; controls from groups finished
        // before the failure are still returned.
        var doc = XDocument.Parse(rawXml);

        var controlGroups = doc.Descendants("controlgroup").ToList();

        foreach (var cg in controlGroups)
        {
            var newCg = new XElement("controlgroup");

            // Grab title from <layout title="{Label}">
            var layoutElem = doc.Descendants("layout").FirstOrDefault();
            // The title comes from the first layout of the whole document, not from this
            // controlgroup, and is then removed. With two controlgroups and title "{Label}", only
            // the first group gets a textdisplay.
            var titleAttr = layoutElem?.Attribute("title");

            if (titleAttr != null)
            {
                var titleValue = titleAttr.Value.Trim();
                // Only a title in braces such as "{Label}" adds a textdisplay, and it shows the
                // device's DynamicLabelLift rather than the bound value; a literal title adds
                // nothing.
                if (titleValue.StartsWith("{") && titleValue.EndsWith("}"))
                {
                    var bindingKey = titleValue.Trim('{', '}');
                    var labelId = Settings.GetNextTextDisplayId(containerNum);

                    // Add <textdisplay id="..." title="..."/> showing the device label
                    var settingsBinding = new XElement("textdisplay",
                        new XAttribute("id", labelId),
                        new XAttribute("title", $"{device.DynamicLabelLift}")
                    );
                    newCg.AddFirst(settingsBinding); // <- adds to the top of the control group

                    // Remove title attr from <layout>
                    layoutElem.Attribute("title")?.Remove();

                    LogDebug($"[TITLE] Registered title binding '{bindingKey}' as '{device.DynamicLabelLift}'");
                }
            }

            // Only the direct children are walked; each becomes one group in the new controlgroup.
            foreach (var child in cg.Elements())
            {
                var isButtonGroup = string.Equals(
                    child.Name.LocalName,
                    "buttongroup",
                    StringComparison.OrdinalIgnoreCase
                );

                var isPlainGroup = string.Equals(
                    child.Name.LocalName,
                    "group",
                    StringComparison.OrdinalIgnoreCase
                );

                // A buttongroup or group is rebuilt with its own name and its children are copied;
                // any other control is wrapped alone in a new "group".
                var isGroup = isButtonGroup || isPlainGroup;

            // Wrap buttongroup and simple groups, but pass through others
            var newGroup = isGroup
                ? new XElement(child.Name)                 // works for both "group" and "buttongroup"
                : new XElement("group");                   // catch-all wrapper for non-link controls GROUPS!


                // If the control is itself a group / buttongroup
                // we iterate its children; otherwise we only process the single control.
                IEnumerable<XElement> controlsInThisGroup = isGroup ? child.Elements() : new[] { child };

                foreach (var innerControl in controlsInThisGroup)
                {
                    // The XElement copy constructor makes a deep copy, so changing ids and
                    // attributes never alters the parsed source.
                    var newInnerControl = new XElement(innerControl);

                    // The tag is lower-cased only for matching; the element keeps its original
                    // name.
                    var controlTag = newInnerControl.Name.LocalName.ToLower();

                    // Skip segmented sliders entirely - they get position/tilt from properties only
                    if (controlTag == "segmentedslider")
                    {
                        // Skipped before an id is taken, so segmented sliders use no counter
                        // values.
                        continue;
                    }

                    // New tag-based control IDs using per-container counters
                    string controlIdU;
                    // Buttons, labels and all other tags each take their next id from a separate
                    // per-container sequence.
                    switch (controlTag)
                    {
                        case "button":
                            controlIdU = Settings.GetNextButtonId(containerNum);
                            break;
                        case "label":
                            controlIdU = Settings.GetNextLabelId(containerNum);
                            break;
                        default:
                            controlIdU = Settings.GetNextGenericId(containerNum);
                            break;
                    }
                    newInnerControl.SetAttributeValue("id", controlIdU);

                    // Build containerCmd with container number and store for button actions
                    var actionAttr = newInnerControl.Attribute("action");
                    if (actionAttr != null)
                    {
                        // The command key is the text after the last colon, lower-cased only for
                        // the skip check; "command:Lift50" gives "lift50".
                        var cleanKey = actionAttr.Value.Split(':').Last().ToLowerInvariant();

                    // Skip tilt and position commands
                    var skipCommandKeys = new HashSet<string> {

                        "opentilt", "stoptilt", "closetilt",
                        "lift0", "lift25", "lift50", "lift75", "lift100",
                        "tilt0", "tilt25", "tilt50", "tilt75", "tilt100"
                        // "setposition" left out intentionally (we may still want to use it)
                    };

                    // A skipped control has already taken an id above, so that id is not used by
                    // any control.
                    if (skipCommandKeys.Contains(cleanKey))
                    {
                        continue; // <- continues on to the next control
                    }
                        // The map and the new action keep the key's original casing.
                        var originalCommandKey = actionAttr.Value.Split(':').Last();

                        var uid = $"A{driverId}SHD{containerNum}";
                        // For driverId "7", container 3 and command "open", the key is "A7SHD3_",
                        // then the control id, then "_open".
                        var containerCmdKey = $"{uid}_{controlIdU}_{originalCommandKey}";

                        // A duplicate command key is only logged and then overwritten, while a
                        // duplicate property key below keeps the first entry.
                        if (Settings.ContainerCommandMap.ContainsKey(containerCmdKey))
                            LogDebug($"[ERROR] Duplicate binding key detected: {containerCmdKey}");

                        // Entry: container uid, device ControllerId, original command, the
                        // "windowcovering" type, and the next registration order number.
                        Settings.ContainerCommandMap[containerCmdKey] =
                        (
                            uid,
                            $"{device.ControllerId}",
                            originalCommandKey,
                            "windowcovering",
                            Settings.GetNextRegistrationOrder()
                        );

                        // The control now sends the container key, which the map resolves back to
                        // the device and its command.
                        newInnerControl.SetAttributeValue("action", "command:" + containerCmdKey);
                    }

                    // REPLACING DYNAMIC BINDING DISPLAYS WITH DRIVER CALLBACK BINDINGS
                    // Handle template bindings like {Lift} and Tilt and Position and etc. - if mapping matches.. template
                    foreach (var attr in newInnerControl.Attributes().ToList())
                    {
                        var val = attr.Value;
                        // Every attribute whose whole value is wrapped in braces is treated as a
                        // binding.
                        if (val.StartsWith("{") && val.EndsWith("}"))
                        {
                            var bindingKey = val.Trim('{', '}');

                            // liftenabled and tiltenabled are replaced by the constants "#true"
                            // and "#false" instead of being bound.
                            if (bindingKey == "liftenabled")
                            {
                            attr.Value = "#true";
                            }
                            else if (bindingKey == "tiltenabled")
                            {
                            attr.Value = "#false";
                            }
                            else
                                {
                                    var uid = $"A{driverId}SHD{containerNum}";
                                    // "{Lift}" becomes "{A7SHD3_", then the control id, then
                                    // "_Lift}", for driverId "7" and container 3.
                                    var containerPropKey = $"{uid}_{controlIdU}_{bindingKey}";

                                    // When the key already exists, the first registration stays,
                                    // but the attribute is still rewritten to the key.
                                    if (Settings.ContainerPropertyMap.ContainsKey(containerPropKey))
                                    {
                                        LogDebug($"[ERROR] Duplicate property binding key detected: {containerPropKey} Skipping...");
                                    }
                                    else
                                    {
                                        Settings.ContainerPropertyMap[containerPropKey] =
                                        (
                                            uid,
                                            $"{device.ControllerId}",
                                            bindingKey,
                                            "windowcovering",
                                            Settings.GetNextRegistrationOrder()
                                        );
                                    }

                                    attr.Value = "{" + containerPropKey + "}";                        }
                            }
                        }

                    newGroup.Add(newInnerControl);
                    
                }
                // A group whose controls were all skipped is left out.
                if (newGroup.HasElements)
                   newCg.Add(newGroup);
            }

            // =====================================================
            // Container Display modification
            // =====================================================
            newCg.SetAttributeValue("label", "Device");
            // Only the rebuilt groups are added to controls; the label set on newCg just above is
            // not copied with them.
            controls.AddRange(newCg.Elements());
        }
    }
    catch (Exception ex)
    {
        // Parse or rewrite failures are logged per device and do not stop the other devices from
        // being aggregated.
        LogDebug($"[ERROR] Parsing UI XML for device {device.ControllerId}: {ex.Message}");
    }

    return controls;
}




}

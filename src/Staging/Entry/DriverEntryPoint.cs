/*
 * Builds the driver at load time. It logs the assembly and its embedded resources, finds the
 * embedded VELLERA.json, and fails early with the full resource list if that resource is absent.
 * The resource name is passed explicitly to DriverImplementationResources. A Platform is then
 * built from the driver ID, wrapped in a ConfigurableDriverEntity, and exposed through the
 * liveness-tracking dispatching controller, whose constructor clears the tracked state requests
 * for that driver ID.
 */
using System;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using VELLERA;

public sealed class EntryPoint : DriverAssemblyEntryPoint
{
    public override DriverController CreateDriverControllerInstance(
        DriverControllerCreationArgs args)
    {
        var assembly = typeof(EntryPoint).Assembly;

        CrestronConsole.PrintLine(
            "[BOOTDBG] Assembly FullName=["
            + assembly.FullName
            + "]");

        var resources =
            assembly.GetManifestResourceNames();

        CrestronConsole.PrintLine(
            "[BOOTDBG] Embedded resource count=["
            + resources.Length.ToString()
            + "]");

        foreach (var resource in resources)
        {
            CrestronConsole.PrintLine(
                "[BOOTDBG] Resource=["
                + resource
                + "]");
        }

        // Picks the first name ending in VELLERA.json, ignoring case, so a name such as
        // Some.Prefix.VELLERA.json matches whatever its prefix.
        var jsonResource =
            resources.FirstOrDefault(
                name => name.EndsWith("VELLERA.json", StringComparison.OrdinalIgnoreCase));

        CrestronConsole.PrintLine(
            "[BOOTDBG] VELLERA JSON resource=["
            + (jsonResource ?? "<NULL>")
            + "]");

        if (jsonResource == null)
        {
            throw new InvalidOperationException(
                "VELLERA.json is NOT embedded in VELLERA.dll. "
                + "Embedded resources=["
                + string.Join(", ", resources)
                + "]");
        }

        try
        {
            // The stream is opened only to log its length and is disposed at once. Any failure is
            // logged and rethrown, so creation stops.
            using (var jsonStream = assembly.GetManifestResourceStream(jsonResource))
            {
                CrestronConsole.PrintLine(
                    "[BOOTDBG] JSON stream=["
                    + (jsonStream == null
                        ? "NULL"
                        : "OK, Length="
                            + jsonStream.Length.ToString())
                    + "]");
            }
        }
        catch (Exception ex)
        {
            CrestronConsole.PrintLine(
                "[BOOTDBG][ERROR] Opening JSON resource failed: "
                + ex?.ToString());
            throw;
        }

        CrestronConsole.PrintLine(
            "[BOOTDBG] Calling FromCreationArgs with explicit resource=["
            + jsonResource
            + "]");

        var driverImplementationResources =
            DriverImplementationResources.FromCreationArgs(
                args,
                typeof(EntryPoint),
                jsonResource);

        CrestronConsole.PrintLine(
            "[BOOTDBG] FromCreationArgs SUCCESS.");

        // First object creation.
        var driverId =
            args.DriverId
            ?? throw new InvalidOperationException(
                "DriverId is not assigned by Crestron!");

        // Platform must exist first, because the root entity reads its ControllerId and
        // ConfigurationController. A null DriverId has already thrown above.
        var platform = new Platform(
            driverId,
            args,
            driverImplementationResources);

        // Second object creation.
        var rootController = new ConfigurableDriverEntity(
            platform.ControllerId,
            platform,
            platform.ConfigurationController);

        // Loads localization from the driver data directory if it exists, passing the init logger
        // from the loaded resources.
        var localization =
            DataDirectoryLocalization.LoadIfExists(
                args.DriverDataDirectoryPath,
                driverImplementationResources.InitLogger);

        // Returning the tracking subclass means every GetState routed through this controller
        // marks that child ID for this driver.
        DriverController dispatchingController =
            new LivenessTrackingDispatchingDeviceController(
                rootController,
                args,
                localization,
                driverId);

        return dispatchingController;
    }
}

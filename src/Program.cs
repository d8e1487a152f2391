/*
 * Starts the Device Connector process. Command-line flags become a DeviceConnectorConfiguration
 * and LogSettings, and ConfigureServices plus the optional Bluetooth Classic methods fill a
 * service collection. The built provider supplies the log reporter and the DeviceConnector. Main
 * then hooks process-wide exception events and a console control handler that cancels the
 * connector, awaits RunAsync, and turns any exception escaping it into ExitCode.UnknownError. The
 * static logReporter, deviceConnector and runTask fields carry state from Main to those event
 * handlers. They stay null until Main reaches the matching step, which is why the handlers check
 * for null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.Bluetooth;
using GNAudio.DeviceApis.Bluetooth.Le;
using GNAudio.DeviceApis.Bluetooth.Le.Discovery.Uwp;
using GNAudio.DeviceApis.GnProtocol;
using GNAudio.DeviceApis.GnProtocol.Bluetooth.Le;
using GNAudio.DeviceApis.UsbDeviceInformation;
using GNAudio.DeviceApis.UsbDeviceScanning;
using Fenlario.DeviceConnector.ActionHandlers;
using Fenlario.DeviceConnector.CallControl;
using Fenlario.DeviceConnector.CallControl.ApiAdapter;
using Fenlario.DeviceConnector.CallControl.CallControlDevices;
using Fenlario.DeviceConnector.CallControl.Native;
using Fenlario.DeviceConnector.Devices;
using Fenlario.DeviceConnector.Domain;
using Fenlario.DeviceConnector.Gnp;
using Fenlario.DeviceConnector.Logging;
using Fenlario.DeviceConnector.SoftphoneIntegration;
using Fenlario.DeviceConnector.SystemComm.CallLocking;
using Fenlario.NET.Sdk.DeviceConnector.Protocol;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Port;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using GNAudio.DeviceApis.Bluetooth.Classic;
using GNAudio.DeviceApis.Bluetooth.Classic.Discovery.Uwp;
using GNAudio.DeviceApis.GnProtocol.Bluetooth.Classic;
using Fenlario.DeviceConnector.SystemComm.FenlarioDirect;

namespace Fenlario.DeviceConnector
{
    internal class Program
    {
        /// <summary>
        /// Key shared by every keyed IDeviceRegistry registration. CompositeDeviceRegistry collects
        /// all services under it, including those added by the optional Bluetooth Classic methods.
        /// </summary>
        private const string DeviceRegistryServiceKey = "DeviceRegistry";

        /// <summary>
        /// Set from the provider in Main and null before that. TryLog and the exception handlers
        /// test it for that reason.
        /// </summary>
        private static ILogReporter logReporter;
        private static DeviceConnector deviceConnector;
        /// <summary>
        /// Kept so the unhandled-exception handler can wait up to five seconds for the run to
        /// finish after cancelling it.
        /// </summary>
        private static Task runTask;

        public static ILogReporter LogReporter => logReporter;
        public static string Name => "Device Connector";

        private static async Task<int> Main(string[] args)
        {
            // Fixes the UI culture to US English whatever the machine's settings are.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");

            var deviceConnectorConfiguration = new DeviceConnectorConfiguration
            {
                EnableClassicBluetooth = args.Contains("--enable-classic-bt"),
                EnablePrivateGnp = args.Contains("--enable-private-gnp")
            };

            // Only has an effect when --enable-classic-bt is absent. With both flags, only the
            // GNP-capable classic registry is registered.
            var enableClassicBluetoothWithoutGnp = args.Contains("--enable-classic-bt-without-gnp");

            var logSettings = new LogSettings();

            if (args.Contains("--enable-debug")) logSettings.EnableDebug();

            // Stays Success unless an exception escapes the run below.
            int exitCode = ExitCode.Success;
            try
            {
                var services = new ServiceCollection()
                    .AddSingleton(deviceConnectorConfiguration)
                    .AddSingleton(logSettings);

                ConfigureServices(services);

                // The classic Bluetooth methods only add to the keyed registry set. The composite
                // registry reads that set lazily when it is first resolved, so registrations added
                // after ConfigureServices are still included.
                if (deviceConnectorConfiguration.EnableClassicBluetooth)
                {
                    ConfigureNativeBluetoothClassicServices(services);
                }
                else if (enableClassicBluetoothWithoutGnp)
                {
                    ConfigureNativeBluetoothClassicWithoutGnpServices(services);
                }

                // Disposing the provider after the run also disposes the disposable singletons it
                // created.
                using (var provider = services.BuildServiceProvider())
                {
                    // Resolved before the exception handlers are attached, so they can log from
                    // the first exception on.
                    logReporter = provider.GetRequiredService<ILogReporter>();

                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                    TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                    deviceConnector = provider.GetRequiredService<DeviceConnector>();

                    // Registers a Windows console control handler that logs and calls Cancel. The
                    // returned delegate is the object native code calls back into.
                    var breakHandle = OnConsoleBreak(deviceConnector.Cancel, logReporter);

                    runTask = deviceConnector.RunAsync();
                    await runTask;

                    // Keeps the delegate reachable until the run ends. Native code holds only a
                    // function pointer to it, so if the garbage collector reclaimed it earlier, a
                    // later console signal would call into a collected delegate.
                    GC.KeepAlive(breakHandle);
                }
            }
            catch (FatalException ex)
            {
                // FatalException is logged by message only, without the stack trace that the
                // general case below includes.
                exitCode = ExitCode.UnknownError;
                await TryLog(l => l.Error(ex.Message));
            }
            catch (Exception exception)
            {
                exitCode = ExitCode.UnknownError;
                await TryLog(l => l.Error(exception, $"A unhandled exception is causing the {Name} to terminate."));
            }

            return exitCode;
        }

        /// <summary>
        /// Runs a logging action only when the log reporter exists. If the action itself throws, it
        /// writes a fixed line to standard error instead, so a logging failure does not escape
        /// Main's catch blocks.
        /// </summary>
        private static async Task TryLog(Func<ILogReporter, Task> logAction)
        {
            try
            {
                if (LogReporter != null)
                {
                    await logAction(LogReporter);
                }
            }
            catch (Exception)
            {
                await Console.Error.WriteLineAsync("Failed to log exception to log reporter.");
            }
        }

        /// <summary>
        /// Last-chance handler. It logs synchronously because the process may end when the handler
        /// returns, then asks the connector to stop, gives the run task up to five seconds, and
        /// finally writes the reason to a crash log file.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var reason = e.IsTerminating
                ? $"Unhandled exception. The {Name} is terminating."
                : "Unhandled exception.";

            // ExceptionObject is typed as object because non-Exception values can be thrown. The
            // else branch logs its text instead.
            if (e.ExceptionObject is Exception exception)
            {
                logReporter?
                    .Error(exception, reason)
                    .GetAwaiter().GetResult();
            }
            else
            {
                logReporter?
                    .Error($"{reason} No exception object was provided: {e.ExceptionObject?.ToString() ?? "No details provided"}")
                    .GetAwaiter().GetResult();
            }

            try
            {
                deviceConnector?.Cancel();
                // Wait rethrows a faulted or cancelled run as AggregateException. The empty catch
                // keeps that from skipping the crash log write.
                runTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
            }

            TryWriteToCrashLog(reason);
        }

        /// <summary>
        /// Best effort: any failure finding the folder or writing the file is swallowed.
        /// </summary>
        private static void TryWriteToCrashLog(string message)
        {
            try
            {
                // The file lives under the per-user local application data folder.
                var crashLogPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Fenlario\DeviceConnector\crash.log");

                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(crashLogPath));

                // WriteAllText replaces the file, so only the most recent crash reason is kept.
                // The "O" format gives a round-trip ISO 8601 UTC timestamp.
                File.WriteAllText(crashLogPath, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }

        static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed stops the runtime's unobserved-task-exception
            // escalation policy from acting on it, so it is only logged.
            e.SetObserved();
            logReporter?.Error(e.Exception, $"An unobserved task exception was detected.");
        }

        /// <summary>
        /// A console handler that runs the given action when receiving the safe-shutdown/break event
        /// from the OS
        /// </summary>
        private static ConsoleEventDelegate OnConsoleBreak(Action breakAction, ILogReporter logReporter)
        {
            // Windows calls this on its own thread for each control event. Returning true marks
            // the event handled, so the default handler does not run for it.
            bool ControlAction(int type)
            {
                // The event type is not inspected: every control event triggers the same logging
                // and cancellation.
                logReporter.Warning($"{Name} received signal to terminate.");
                breakAction();
                return true;
            }
            ConsoleEventDelegate d = ControlAction;
            SetConsoleCtrlHandler(d, true);
            return d;
        }

        /// <summary>
        /// The signature must match the native HandlerRoutine callback: an int event code in, a
        /// BOOL handled flag out.
        /// </summary>
        delegate bool ConsoleEventDelegate(int eventType);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);

        /// <summary>
        /// Registers the services common to every flag combination. All are singletons except the
        /// scoped ICaptureDeviceFactory.
        /// </summary>
        static void ConfigureServices(IServiceCollection services)
        {
            // Registration order matters in two places. First, the IActionHandler entries reach
            // SdkActionListener in this order (call lock, GNP lock, HID, softphone, GNP action,
            // call control), and it tries them until one accepts. Second, the keyed
            // IDeviceRegistry entries become the composite's members. The keyed HID entry forwards
            // to the IHidDeviceRegistry singleton, so both share one instance. GnpLock.Create runs
            // once, here.
            services
                .AddSingleton(typeof(ILogger<>), typeof(LogForwarder<>))
                .AddUsbDeviceScanner(new DeviceScannerConfiguration(GNAudio.DeviceApis.UsbDeviceInformation.VendorId.Fenlario)
                    {
                        PublishHidAsUsb = false
                    })
                .AddSingleton<IStreamProtocolPort<ActionBase, EventBase>, StreamDeviceConnectorEndPort>()
                .AddSingleton<IEventPublisher, EventPublisher>()
                .AddSingleton<ILogReporter, LogReporter>()
                .AddSingleton<ILogger>(c => c.GetRequiredService<ILogger<DeviceConnector>>())
                .AddSingleton<ICaptureDeviceEnumerator, CaptureDeviceEnumerator>()
                .AddScoped<ICaptureDeviceFactory, CaptureDeviceFactory>()
                .AddSingleton<ISoftphoneRegistry, SoftphoneRegistry>()
                .AddKeyedSingleton<IDeviceRegistry>(DeviceRegistryServiceKey, (c, _) => c.GetRequiredService<IHidDeviceRegistry>())
                .AddKeyedSingleton<IDeviceRegistry, PlainUsbDeviceRegistry>(DeviceRegistryServiceKey)
                .AddKeyedSingleton<IDeviceRegistry, BluetoothLeDeviceRegistry>(DeviceRegistryServiceKey)
                .AddSingleton<IHidDeviceRegistry, HidDeviceRegistry>()
                .AddSingleton<IDeviceRegistry>(c => new CompositeDeviceRegistry(c.GetKeyedServices<IDeviceRegistry>(DeviceRegistryServiceKey), c.GetRequiredService<IEventPublisher>()))
                .AddSingleton<IDeviceEventPublisher, DeviceEventHandler>()
                .AddSingleton<ICallControlDeviceSelector, CallControlDeviceSelector>()
                .AddSingleton<ICallCoordinatorFactory, VoipCallCoordinatorFactory>()
                .AddSingleton<IMMDeviceEnumerator, MMDeviceEnumeratorWrapper>()
                .AddSingleton<IGnpLock>(GnpLock.Create())
                .AddSingleton<IGnpPublisher, GnpPublisher>()
                .AddSingleton<IGnpDispatcher, GnpDispatcher>()
                .AddSingleton<IGnpFragmentDispatcher, GnpOverHidDispatcher>()
                .AddSingleton<IGnpMessagePublisher, GnpMessagePublisher>()
                .AddSingleton<ISystemEventMonitor, PowrprofPowerModeMonitor>()
                .AddSingleton<IGnpLockQueue, GnpLockQueue>()
                .AddSingleton<IGnpAccessControl>(c => c.GetRequiredService<IGnpAccessControlFactory>().Create())
                .AddSingleton<IGnpAccessControlFactory, GnpAccessControlFactory>()
                .AddSingleton<ISystemEventHandler, SystemEventHandler>()
                .AddSingleton<IActionHandler, CallLockHandler>()
                .AddSingleton<IActionHandler, GnpLockHandler>()
                .AddSingleton<IActionHandler, HidActionHandler>()
                .AddSingleton<IActionHandler, SoftphoneHandler>()
                .AddSingleton<IActionHandler, GnpActionHandler>()
                .AddSingleton<IActionHandler, CallControlHandler>()
                .AddSingleton<ISoftphoneIntegration, SoftphoneIntegration.SoftphoneIntegration>()
                .AddSingleton<IFenlarioDirectHelper, FenlarioDirectHelper>()
                .AddSingleton<ICallLockManagement, CallLockManagement>()
                .AddSingleton<ICallLockFactory, CallLockFactory>()
                .AddSingleton<DeviceConnector>()
                .AddSingleton<IBluetoothLeDeviceHub>(_ => new BluetoothLeDeviceHub(DeviceFilter.AllowVendorIds(GNAudio.DeviceApis.Bluetooth.VendorId.GNAudio)))
                .AddSingleton<IGnProtocolOverBluetoothLeFactory, GnProtocolOverBluetoothLeFactory>()
                .AddSingleton<IFeatureSwitchBoard, FeatureSwitchBoard>()
                .AddSingleton<ISdkActionListener, SdkActionListener>()
                .AddSingleton<IBluetoothDeviceHub>(_ =>
                    new BluetoothClassicDeviceHub(DeviceFilter.AllowVendorIds(GNAudio.DeviceApis.Bluetooth.VendorId.GNAudio)));
        }

        /// <summary>
        /// Adds the GNP-over-Bluetooth factory and a classic Bluetooth registry to the keyed set
        /// that CompositeDeviceRegistry reads.
        /// </summary>
        private static void ConfigureNativeBluetoothClassicServices(IServiceCollection services)
        {
            services.AddSingleton<IGnProtocolOverBluetoothFactory, GnProtocolOverBluetoothFactory>();
            services.AddKeyedSingleton<IDeviceRegistry, BluetoothClassicDeviceRegistry>(DeviceRegistryServiceKey);
        }

        /// <summary>
        /// Adds only a classic Bluetooth registry variant; no GnProtocolOverBluetoothFactory is
        /// registered on this path.
        /// </summary>
        private static void ConfigureNativeBluetoothClassicWithoutGnpServices(IServiceCollection services)
        {
            services.AddKeyedSingleton<IDeviceRegistry, BluetoothClassicNoGnpDeviceRegistry>(DeviceRegistryServiceKey);
        }
    }
}

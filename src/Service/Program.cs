/*
 * The start of the back end: it creates and joins the program's parts, runs until Ctrl+C or
 * SIGTERM and then stops them in turn.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Zalbevan.PlatformSharedApi;

    public static class Program
    {
        private static readonly ManualResetEventSlim _stopRequested = new ManualResetEventSlim(false);

        /// <summary>Asks the running program to stop, as Ctrl+C does.</summary>
        public static void RequestStop() => _stopRequested.Set();

        /// <summary>The control-bus server; other parts add their channels to it.</summary>
        public static ZalbevanMessageServer MessageServer { get; private set; }

        /// <summary>The handler of the control bus's service channel; other parts send their events through it.</summary>
        public static ControlBusMessageHandler ControlBusHandler { get; private set; }

        public static Int32 Main(String[] args)
        {
            using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal);
            using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal);

            Tracer.Trace($"Zalbevan service starting, process {Environment.ProcessId}");

            PlatformTelemetryInfo.Instance.Initialize(new NativeMethods());
            LpsSession.Initialize(PlatformTelemetryInfo.Instance.LogiHostId, PlatformTelemetryInfo.Instance.OsVersion);
            var settings = ZalbevanSettings.Instance;

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            SentryErrorMonitoring.Init();
            SentryErrorMonitoring.SetLifecycleTag(LpsLifecycle.Initializing);
            SentryErrorMonitoring.StartSession();
            ScarifTelemetry.Instance.InitializeTelemetry();

            var pluginManager = new PluginManager();

            MessageServer = new ZalbevanMessageServer();
            ControlBusHandler = new ControlBusMessageHandler();
            ControlBusHandler.PluginManager = pluginManager;
            pluginManager.MessageServer = MessageServer;
            MessageServer.AddChannel(ControlBusHandler);
            if (!MessageServer.Start(ControlBus.GetServerName()))
            {
                Tracer.Error($"Cannot start the control bus '{ControlBus.GetServerName()}'");
            }

            pluginManager.LoadAll();

            Tracer.Trace($"Zalbevan service running: session {LpsSession.SessionId}, settings '{settings.FilePath}', log '{Tracer.LogFilePath}'");
            SentryErrorMonitoring.SetLifecycleTag(LpsLifecycle.Running);
            Console.WriteLine("Zalbevan service running; press Ctrl+C to stop.");

            _stopRequested.Wait();

            Tracer.Trace("Zalbevan service stopping");
            SentryErrorMonitoring.SetLifecycleTag(LpsLifecycle.ShuttingDown);
            MessageServer.Dispose();
            pluginManager.Dispose();
            ScarifTelemetry.Instance.Flush();
            SentryErrorMonitoring.EndSession();
            SentryErrorMonitoring.Flush();
            SentryErrorMonitoring.Close();
            settings.Dispose();
            Tracer.Trace("Zalbevan service stopped");
            return 0;
        }

        private static void OnUnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            // A plugin found on the stack gets its crash marker, so the next start keeps it out.
            PluginCrashChecker.FindPluginCrash(e.ExceptionObject as Exception);
            SentryErrorMonitoring.CaptureFatalException(e.ExceptionObject as Exception, isTerminal: e.IsTerminating);
        }

        private static void OnStopSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            RequestStop();
        }
    }
}

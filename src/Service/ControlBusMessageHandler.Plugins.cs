/*
 * The plugin requests of the control bus, answered through the service's PluginManager. Installs
 * and uninstalls reply true at once and run on; their end goes to every client as the event
 * PluginInstallationFinished or PluginUninstallationFinished {PluginName, ErrorCode}. A change of
 * the developer mode ends with the event DeveloperModeChanged {IsDeveloperMode, ArePluginsReloaded}.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;

    public partial class ControlBusMessageHandler
    {
        public PluginManager PluginManager { get; set; }

        public Object InstallPluginFromFile(ZalbevanMessageRequest request) =>
            this.RunAndTell(request.GetRequiredParameterString("PluginPackFilePath"), ControlBusClient.PluginInstallationFinishedEventName, path => (this.PluginManager.InstallPluginFromFile(path, out var name), name));

        public Object InstallPlugin(ZalbevanMessageRequest request) =>
            this.RunAndTell(request.GetRequiredParameterString("InstallFilePath"), ControlBusClient.PluginInstallationFinishedEventName, path => (this.PluginManager.InstallPluginFromFile(path, out var name), name));

        public Object InstallLibraryPackage(ZalbevanMessageRequest request) =>
            this.RunAndTell(request.GetRequiredParameterString("LibraryPackageToInstallFilePath"), ControlBusClient.PluginInstallationFinishedEventName, path => (this.PluginManager.InstallLibraryPackage(path, out var name), name));

        public Object ReinstallPluginFromName(ZalbevanMessageRequest request) =>
            this.RunAndTell(request.GetRequiredParameterString("PluginName"), ControlBusClient.PluginInstallationFinishedEventName, name => (this.PluginManager.ReinstallPlugin(name), name));

        public Object UninstallPluginFromName(ZalbevanMessageRequest request) =>
            this.RunAndTell(request.GetRequiredParameterString("PluginName"), ControlBusClient.PluginUninstallationFinishedEventName, name => (this.PluginManager.UninstallPlugin(name), name));

        public Object UninstallPlugin(ZalbevanMessageRequest request) =>
            this.RunAndTell(request.GetRequiredParameterString("UninstallFilePath"), ControlBusClient.PluginUninstallationFinishedEventName, path => (this.PluginManager.UninstallLibraryPackage(path, out var name), name));

        public Object UninstallLibraryPackage(ZalbevanMessageRequest request) =>
            this.RunAndTell(request.GetRequiredParameterString("LibraryPackageToUninstallFilePath"), ControlBusClient.PluginUninstallationFinishedEventName, path => (this.PluginManager.UninstallLibraryPackage(path, out var name), name));

        public Object LoadOrReloadPlugin(ZalbevanMessageRequest request) =>
            this.PluginManager?.LoadOrReloadPlugin(request.GetRequiredParameterString("PluginName")) == ZalbevanErrorCodes.Success;

        public Object UnloadPlugin(ZalbevanMessageRequest request) =>
            this.PluginManager?.UnloadPlugin(request.GetRequiredParameterString("PluginName")) == ZalbevanErrorCodes.Success;

        public Object GetDeveloperMode(ZalbevanMessageRequest request) => new ControlBusModels.IsDeveloperModeModel { IsDeveloperMode = ServiceHelpers.IsDeveloperMode };

        public Object SetDeveloperMode(ZalbevanMessageRequest request)
        {
            var isDeveloperMode = request.GetRequiredParameterBoolean("IsDeveloperMode");
            var isChanging = this.PluginManager != null && isDeveloperMode != ServiceHelpers.IsDeveloperMode;
            if (isChanging)
            {
                Helpers.StartNewTask(() =>
                {
                    this.PluginManager.SetDeveloperMode(isDeveloperMode, out var arePluginsReloaded);
                    this.SendEvent(ControlBusClient.DeveloperModeChangedEventName, new ControlBusDeveloperModeChangedEventArgs(isDeveloperMode, arePluginsReloaded));
                });
            }

            return new ControlBusModels.SetDeveloperModeModel { IsDeveloperMode = isDeveloperMode, IsChanging = isChanging };
        }

        /// <summary>Replies true and runs the work on; its error code and plugin name then go to every client as the event.</summary>
        private Boolean RunAndTell(String argument, String eventName, Func<String, (ZalbevanErrorCodes ErrorCode, String PluginName)> work)
        {
            if (this.PluginManager == null)
            {
                return false;
            }

            Helpers.StartNewTask(() =>
            {
                var (errorCode, pluginName) = work(argument);
                Tracer.Trace($"Control bus: {eventName} '{pluginName}': {errorCode}");
                this.SendEvent(eventName, new ControlBusPluginInstallationFinishedEventArgs(pluginName ?? Path.GetFileNameWithoutExtension(argument), (Int32)errorCode));
            });
            return true;
        }
    }
}

/*
 * Carries the result of a plugin installation or uninstallation: the plugin name and an error
 * code, both fixed at construction.
 */
namespace Zalbevan.Service
{
    using System;

    public class ControlBusPluginInstallationFinishedEventArgs : EventArgs
    {
        public String PluginName { get; }
        public Int32  ErrorCode  { get; }

        public ControlBusPluginInstallationFinishedEventArgs(String pluginName, Int32 errorCode)
        {
            this.PluginName = pluginName;
            this.ErrorCode = errorCode;
        }
    }
}

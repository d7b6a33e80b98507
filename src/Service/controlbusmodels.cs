/*
 * Holds a model pairing a plugin name with whether that plugin is installed.
 */
namespace Zalbevan.Service
{
    using System;

    public class ControlBusModels
    {
        public class IsPluginInstalledModel
        {
            public String PluginName        { get; set; }
            public Boolean IsPluginInstalled { get; set; }
        }
    }
}

/*
 * The localization request of the control bus: GeneratePluginXliffFiles {PluginName, DirectoryPath,
 * UseFakeLanguage} writes the XLIFF file of a loaded plugin (its general strings and the string
 * resources of its assembly) into the folder. An unknown plugin or a file that cannot be written
 * gets an error reply.
 */
namespace Zalbevan.Service
{
    using System;

    public partial class ControlBusMessageHandler
    {
        public Object GeneratePluginXliffFiles(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetRequiredParameterString("PluginName");
            var directoryPath = request.GetRequiredParameterString("DirectoryPath");
            var useFakeLanguage = request.GetRequiredParameterBoolean("UseFakeLanguage");

            PluginContext pluginContext = null;
            if (this.PluginManager?.TryGetPlugin(pluginName, out pluginContext) != true || pluginContext.Plugin == null)
            {
                throw new ZalbevanException($"Plugin '{pluginName}' is not loaded", ZalbevanErrorCodes.NotFound);
            }

            var plugin = pluginContext.Plugin;
            try
            {
                var filePath = XliffFileWriter.CreateXliffFilePath(directoryPath, pluginContext.Name, useFakeLanguage: useFakeLanguage);
                using (var writer = new XliffFileWriter(plugin.Name, filePath, useFakeLanguage))
                {
                    writer.WriteStartSection(plugin.Name);
                    writer.WriteGeneralStrings();
                    writer.WriteResourceStrings(plugin.GetType().Assembly, plugin.Name);
                    writer.WriteEndSection();
                }

                Tracer.Trace($"XLIFF file of plugin '{pluginName}' written to '{filePath}'");
                return true;
            }
            catch (Exception ex)
            {
                throw new ZalbevanException($"Cannot write the XLIFF file of plugin '{pluginName}' to '{directoryPath}': {ex.Message}", ZalbevanErrorCodes.FunctionFailed, ex);
            }
        }
    }
}

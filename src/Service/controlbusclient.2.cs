/*
 * Sends commands to the Control Bus service over a message channel. Static helpers each build a
 * ZalbevanMessageRequest, open a short-lived client, connect and send it, and report only whether
 * connecting and sending succeeded. Instance methods instead send with SendAndReceiveMessage on
 * the current client and also require the response not to be marked Failed. Plugin install and
 * uninstall completion events are captured by TryPreProcessEvent into two fields and a
 * manual-reset handle, which WaitForServiceEvent resets and then waits on.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Threading;
    using System.Diagnostics;

    public class ControlBusClient : ZalbevanMessageSimpleClient
    {
        /// <summary>
        /// Manual-reset, so once TryPreProcessEvent sets it, it stays signaled until
        /// WaitForServiceEvent resets it.
        /// </summary>
        private readonly EventWaitHandle _eventWaitHandle;
        /// <summary>
        /// Name and payload of the last captured plugin event, written by TryPreProcessEvent before
        /// it sets the handle and read by WaitForServiceEvent after a wait returns.
        /// </summary>
        private          String          _lastEventName;
        private          Object          _lastEventArgs;

        public ControlBusClient()
        {
            this._eventWaitHandle = new EventWaitHandle(initialState: false, mode: EventResetMode.ManualReset);

            // The channel name is fixed here and reused by Connect for every connection attempt.
            this.ChannelName = ZalbevanMessageClient.GetChannelNameForControlBus();
        }

        /// <summary>
        /// Returns true at once when already connected, so repeated calls skip reconnecting;
        /// otherwise connects to the server named by ControlBus.GetServerName on this client's
        /// channel and logs on failure.
        /// </summary>
        public Boolean Connect()
        {
            if (!this.IsConnected)
            {
                if (!this.Connect(ControlBus.GetServerName(), this.ChannelName))
                {
                    Tracer.Error($"Failed to connect to server '{ControlBus.GetServerName()}'");

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each call uses a fresh client that the using block disposes before returning; the result
        /// is false if connecting or the send delegate fails, and the delegate is not called when
        /// connecting fails.
        /// </summary>
        private static Boolean SendServiceMessage(Func<ControlBusClient, Boolean> sendMessageFunction)
        {
            Boolean result;

            using (var client = new ControlBusClient())
            {
                if (!client.Connect())
                {
                    Tracer.Error($"Failed to connect to Control Bus service");
                    result = false;
                }
                else if (!sendMessageFunction(client))
                {
                    Tracer.Error($"Failed to connect to Control Bus service");
                    result = false;
                }
                else
                {
                    Tracer.Trace($"Success sent message to Control Bus service");
                    result = true;
                }
            }

            return result;
        }

        public static Boolean SendServiceMessage(String messageName, params String[] parameters)
        {
            // Parameters come as alternating name and value strings, so an odd count throws before
            // any connection is made.
            if (parameters.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid number of parameter in array, parameters should be even number (name1, value1, name, value2, ..)");
            }

            var message = new ZalbevanMessageRequest(messageName);

            // Pair ii uses elements 2*ii and 2*ii+1: for ("Path", "a.zip", "Force", "True"), ii
            // runs 0 and 1, setting Parameters["Path"] to "a.zip" and Parameters["Force"] to
            // "True".
            for (var ii = 0; ii < parameters.Length / 2; ii++)
            {
                message.Parameters[parameters[ii * 2 + 0]] = parameters[ii * 2 + 1];
            }

            return SendServiceMessage(client => client.SendMessage(message));
        }

        public static Boolean IsServiceStarted()
        {
            return SendServiceMessage(client => client.SendMessage("CheckConnection"));
        }

        public static Boolean StopService()
        {
            SendServiceMessage(client => client.SendMessage("StopService"));

            return true;
        }

        public static Boolean GoToSleep()
        {
            return SendServiceMessage(client => client.SendMessage("GoToSleep"));
        }

        public static Boolean WakeUp()
        {
            return SendServiceMessage(client => client.SendMessage("WakeUp"));
        }

        public static Boolean OpenConfigurationWindow()
        {
            return OpenConfigurationWindow(ConfigurationWindowType.Any);
        }

        public static Boolean OpenConfigurationWindow(ConfigurationWindowType configurationWindowType)
        {
            return OpenOrCloseConfigurationWindow("OpenConfigurationArea", configurationWindowType);
        }

        public static Boolean CloseConfigurationWindow(ConfigurationWindowType configurationWindowType)
        {
            return OpenOrCloseConfigurationWindow("CloseConfigurationArea", configurationWindowType);
        }

        /// <summary>
        /// Open and close differ only in message name; the window type is sent as its enum name
        /// under the ConfigurationWindowType parameter.
        /// </summary>
        private static Boolean OpenOrCloseConfigurationWindow(String messageName, ConfigurationWindowType configurationWindowType)
        {
            var request = new ZalbevanMessageRequest(messageName);
            request.Parameters["ConfigurationWindowType"] = configurationWindowType.ToString();

            return SendServiceMessage(client => client.SendMessage(request));
        }

        public static Boolean ExecuteUrl(String url)
        {
            var request = new ZalbevanMessageRequest("ExecuteUrl");
            request.Parameters["Url"] = url;

            return SendServiceMessage(client => client.SendMessage(request));
        }

        public static Boolean InstallLibraryPackage(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("InstallLibraryPackage");
            request.Parameters["LibraryPackageFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(client => client.SendMessage(request));
        }

        public static Boolean UninstallLibraryPackage(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("UninstallLibraryPackage");
            request.Parameters["LibraryPackageFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(client => client.SendMessage(request));
        }

        public static Boolean LoadOrReloadPlugin(String pluginName)
        {
            var request = new ZalbevanMessageRequest("LoadOrReloadPlugin");
            request.Parameters["PluginName"] = pluginName;

            return SendServiceMessage(client => client.SendMessage(request));
        }

        public static Boolean UnloadPlugin(String pluginName)
        {
            var request = new ZalbevanMessageRequest("UnloadPlugin");
            request.Parameters["PluginName"] = pluginName;

            return SendServiceMessage(client => client.SendMessage(request));
        }

        public static Boolean InstallPlugin(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("InstallPlugin");
            request.Parameters["LibraryPackageFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(client => client.SendMessage(request));
        }

        public static Boolean UninstallPlugin(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("UninstallPlugin");
            request.Parameters["LibraryPackageFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(client => client.SendMessage(request));
        }

        /// <summary>
        /// Unlike the static helpers, this does not call Connect itself and uses the current
        /// instance; it is true only when SendAndReceiveMessage succeeds and the response is not
        /// marked Failed.
        /// </summary>
        public Boolean InstallPluginFromFile(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("InstallPluginFromFile");
            request.Parameters["LibraryPackageFilePath"] = libraryPackageFilePath;

            if (!this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                return false;
            }

            return response.Failed == false;
        }

        public Boolean UninstallPluginFromName(String pluginName)
        {
            var request = new ZalbevanMessageRequest("UninstallPluginFromName");
            request.Parameters["PluginName"] = pluginName;

            if (!this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                return false;
            }

            return response.Failed == false;
        }

        public Boolean ReinstallPluginFromName(String pluginName)
        {
            var request = new ZalbevanMessageRequest("ReinstallPluginFromName");
            request.Parameters["PluginName"] = pluginName;

            if (!this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                return false;
            }

            return response.Failed == false;
        }

        public Boolean GeneratePluginXliffFiles(String pluginName, String directoryPath, Boolean useFakeLanguage)
        {
            var request = new ZalbevanMessageRequest("GeneratePluginXliffFiles");
            request.Parameters["PluginName"] = pluginName;
            request.Parameters["DirectoryPath"] = directoryPath;
            // The flag is sent as Boolean.ToString text, "True" or "False".
            request.Parameters["UseFakeLanguage"] = useFakeLanguage.ToString();

            if (!this.SendAndReceiveMessage(request, out ZalbevanMessageResponse response))
            {
                return false;
            }

            return response.Failed == false;
        }

        /// <summary>
        /// These are the only event names TryPreProcessEvent captures, so they are the only names
        /// WaitForServiceEvent can match.
        /// </summary>
        public const String PluginInstallationFinishedEventName = "PluginInstallationFinished";
        public const String PluginUninstallationFinishedEventName = "PluginUninstallationFinished";

        /// <summary>
        /// Returns true with eventArgs set when an event named eventName is captured within timeout
        /// milliseconds, and false on timeout or when the stored payload is not a T; since only
        /// ControlBusPluginInstallationFinishedEventArgs is stored, T must be that type or a base
        /// of it.
        /// </summary>
        public Boolean WaitForServiceEvent<T>(String eventName, Int32 timeout, out T eventArgs) where T : class
        {
            DateTime threshold;
            eventArgs = null;

            // Clears any earlier signal so only events captured after this point can satisfy the
            // wait.
            this._eventWaitHandle.Reset();

            threshold = DateTime.Now;

            // The deadline is fixed once, so later waits get only the time remaining rather than a
            // fresh full timeout.
            threshold = threshold.AddMilliseconds(timeout);

            while (true)
            {
                // WaitOne returns false when the time runs out, which ends the loop; a timeout of
                // -1 waits with no limit.
                if (!this._eventWaitHandle.WaitOne(timeout))
                {
                    break;
                }

                if (eventName.EqualsNoCase(this._lastEventName))
                {
                    eventArgs = this._lastEventArgs as T;

                    if (eventArgs == null)
                    {
                        Tracer.Error($"Failed to cast event with name '{eventName}' to specified type");
                        return false;
                    }

                    return true;
                }

                // After a signal for some other event, the next wait is shortened: with timeout
                // 5000 and an unrelated event at 2000 ms, the next WaitOne gets about 3000.
                var diff = threshold - DateTime.Now;

                // A passed deadline is clamped to 0, so the next WaitOne only checks the handle
                // without blocking.
                if ((timeout = Convert.ToInt32(diff.TotalMilliseconds)) < 0)
                {
                    timeout = 0;
                }

                // Clearing the name and resetting the handle discards the unrelated event so the
                // next WaitOne waits for a newly captured one.
                this._lastEventName = null;
                this._eventWaitHandle.Reset();

                Tracer.Warning($"Failed to wait event '{eventName}' within specified timeout {timeout} ms");
            }

            Tracer.Error($"Failed to wait event with name '{eventName}'");
            return false;
        }

        protected override Boolean TryPreProcessEvent(ZalbevanMessageEvent @event)
        {
            // Both names share one payload type; every other event name returns false and is left
            // uncaptured.
            if (@event.Name.EqualsNoCase(PluginInstallationFinishedEventName) ||
                @event.Name.EqualsNoCase(PluginUninstallationFinishedEventName))
            {
                // Name and payload are stored before Set so a waiter woken by the handle reads
                // this event's values.
                this._lastEventArgs = @event.GetDataAsObject<ControlBusPluginInstallationFinishedEventArgs>();
                this._lastEventName = @event.Name;
                this._eventWaitHandle.Set();

                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

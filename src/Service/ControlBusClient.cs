/*
 * Sends commands to a local service over its control bus and waits for events the service pushes
 * back. The static helpers each open a new connection, send one request without waiting for a
 * reply, and report only whether connecting and sending worked. The instance methods use a client
 * that is already connected: they send a request, wait for the response, and record any failure in
 * LastErrorMessage. TryPreProcessEvent stores the name and data of three known events and signals
 * a wait handle, which WaitForServiceEvent watches until the named event arrives or time runs out.
 * The nested model and event-argument classes hold the data read from responses and events.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zalbevan.Service
{
    /// <summary>
    /// Instance members need Connect to have succeeded first, because none of them connect on their
    /// own.
    /// </summary>
    public class ControlBusClient : ZalbevanMessageSimpleClient
    {
        #region Private fields

        /// <summary>
        /// Cleared at the start of every TrySendAndReceive, so after a call it only describes that
        /// call's failure, or is null on success.
        /// </summary>
        private string _lastErrorMessage;

        /// <summary>
        /// Manual reset keeps the handle signalled until something resets it. TryPreProcessEvent
        /// sets it and WaitForServiceEvent resets it.
        /// </summary>
        private readonly EventWaitHandle _serverEventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Written by TryPreProcessEvent. WaitForServiceEvent clears it after an event that does
        /// not match, so the same event is not checked twice.
        /// </summary>
        private string _serverEventName;

        /// <summary>
        /// Holds the deserialized data of the latest known event. It is overwritten by each new
        /// event and is never cleared here.
        /// </summary>
        private object _serverEventArgs;

        #endregion

        /// <summary>
        /// These names are matched with EqualsNoCase against incoming event names, and against the
        /// name passed to WaitForServiceEvent.
        /// </summary>
        public const String PluginInstallationFinishedEventName = "PluginInstallationFinished";

        public const String PluginUninstallationFinishedEventName = "PluginUninstallationFinished";

        public const String DeveloperModeChangedEventName = "DeveloperModeChanged";

        #region Public and private methods

        /// <summary>
        /// The channel name is set here so that Connect uses it as the channel for the connection.
        /// </summary>
        public ControlBusClient() => this.ChannelName = ControlBusMessageHandler.ServiceChannelName;

        /// <summary>
        /// Returns true at once on a connected client. Otherwise it looks up the server path and
        /// connects on ChannelName, logging and returning false if that fails.
        /// </summary>
        public Boolean Connect()
        {
            if (this.IsConnected)
            {
                return true;
            }

            var path = ControlBus.GetServerName();

            if (!this.Connect(path, this.ChannelName))
            {
                Tracer.Error("Control Bus path not found (is it installed?)");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as the delegate overload, but takes a request that is already built.
        /// </summary>
        static Boolean SendServiceMessage(ZalbevanMessageRequest request) => SendServiceMessage(x => x.SendMessage(request));

        /// <param name="message">Function with the logic that must be executed</param>
        public static Boolean SendServiceMessage(Func<ControlBusClient, Boolean> message)
        {
            using (var client = new ControlBusClient())
            {
                if (!client.Connect())
                {
                    Tracer.Error($"ControlBusClient Connect failed.");
                    return false;
                }

                if (!message(client))
                {
                    Tracer.Error($"Failed to call ControlBus message.");
                    return false;
                }

                Tracer.Trace($"ControlBus message sent.");
                return true;
            }
        }

        /// <param name="messageName">Name of the message</param>
        /// <param name="parameters">List of name and values of the message arguments</param>
        public static Boolean SendServiceMessage(String messageName, params String[] parameters)
        {
            if (parameters.Length % 2 != 0)
            {
                throw new ArgumentException("Parameters length incorrect. Must be even and contain name and value pairs");
            }

            var request = new ZalbevanMessageRequest(messageName);
            var index = 0;
            for (var i = 0; i < parameters.Length / 2; i++)
            {
                // C# evaluates the index expressions left to right, so the name is read at index,
                // the value at index+1, and index moves forward by two. The first pass reads 0 and
                // 1 and leaves index at 2.
                request.Parameters[parameters[index++]] = parameters[index++];
            }

            return SendServiceMessage(x => x.SendMessage(request));
        }

        /// <summary>
        /// The service counts as started when a ping can be connected and sent.
        /// </summary>
        public static Boolean IsServiceStarted() => SendServiceMessage(x => x.SendMessage(ControlBus.MessageNamePing));

        public static Boolean StopService()
        {
            // The send result is ignored, so this returns true even when the stop message could
            // not be delivered.
            SendServiceMessage(x => x.SendMessage(ControlBus.MessageNameStopping));
            return true;
        }

        public static Boolean GoToSleep() => SendServiceMessage(x => x.SendMessage(ControlBus.MessageNameGoingToSleep));

        public static Boolean WakeUp() => SendServiceMessage(x => x.SendMessage(ControlBus.MessageNameWakingUp));

        /// <summary>
        /// With no window type given, ConfigurationWindowType.Any is sent.
        /// </summary>
        public static Boolean OpenConfigurationWindow() => OpenConfigurationWindow(ConfigurationWindowType.Any);

        public static Boolean OpenConfigurationWindow(ConfigurationWindowType configurationWindowType) => OpenOrCloseConfigurationWindow("OpenConfigurationWindow", configurationWindowType);

        public static Boolean CloseConfigurationWindow(ConfigurationWindowType configurationWindowType) => OpenOrCloseConfigurationWindow("CloseConfigurationWindow", configurationWindowType);

        static Boolean OpenOrCloseConfigurationWindow(String messageName, ConfigurationWindowType configurationWindowType)
        {
            var request = new ZalbevanMessageRequest(messageName);
            // The enum goes over the wire as its name string, from ToString.
            request.Parameters["ConfigurationWindowType"] = configurationWindowType.ToString();

            return SendServiceMessage(x => x.SendMessage(request));
        }

        public static Boolean ExecuteUrl(String url)
        {
            var request = new ZalbevanMessageRequest("ExecuteUrl");
            request.Parameters["UrlToExecute"] = url;

            return SendServiceMessage(x => x.SendMessage(request));
        }

        /// <summary>
        /// Like the helpers around it, this sends a single named parameter. The parameter keys
        /// differ from request to request, so each one must match what the service reads.
        /// </summary>
        public static Boolean InstallLibraryPackage(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("InstallLibraryPackage");
            request.Parameters["LibraryPackageToInstallFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(x => x.SendMessage(request));
        }

        public static Boolean UninstallLibraryPackage(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("UninstallLibraryPackage");
            request.Parameters["LibraryPackageToUninstallFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(x => x.SendMessage(request));
        }

        public static Boolean LoadOrReloadPlugin(string pluginName)
        {
            var request = new ZalbevanMessageRequest("LoadOrReloadPlugin");
            request.Parameters["PluginName"] = pluginName;

            return SendServiceMessage(x => x.SendMessage(request));
        }

        public static Boolean UnloadPlugin(string pluginName)
        {
            var request = new ZalbevanMessageRequest("UnloadPlugin");
            request.Parameters["PluginName"] = pluginName;

            return SendServiceMessage(x => x.SendMessage(request));
        }

        public static Boolean InstallPlugin(string libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("InstallPlugin");
            // These two use the keys InstallFilePath and UninstallFilePath, not the LibraryPackage
            // keys used above.
            request.Parameters["InstallFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(x => x.SendMessage(request));
        }

        public static Boolean UninstallPlugin(string libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("UninstallPlugin");
            request.Parameters["UninstallFilePath"] = libraryPackageFilePath;

            return SendServiceMessage(x => x.SendMessage(request));
        }

        /// <summary>
        /// Unlike the static helpers, this waits for the service's response. On false,
        /// LastErrorMessage says why.
        /// </summary>
        public Boolean InstallPluginFromFile(String libraryPackageFilePath)
        {
            var request = new ZalbevanMessageRequest("InstallPluginFromFile");
            request.Parameters["PluginPackFilePath"] = libraryPackageFilePath;

            return this.TrySendAndReceive(request);
        }

        public Boolean UninstallPluginFromName(String pluginName)
        {
            var request = new ZalbevanMessageRequest("UninstallPluginFromName");
            request.Parameters["PluginName"] = pluginName;

            return this.TrySendAndReceive(request);
        }

        public Boolean ReinstallPluginFromName(String pluginName)
        {
            var request = new ZalbevanMessageRequest("ReinstallPluginFromName");
            request.Parameters["PluginName"] = pluginName;

            return this.TrySendAndReceive(request);
        }

        public Boolean GeneratePluginXliffFiles(String pluginName, String directoryPath, Boolean useFakeLanguage)
        {
            var request = new ZalbevanMessageRequest("GeneratePluginXliffFiles");
            request.Parameters["PluginName"] = pluginName;
            request.Parameters["DirectoryPath"] = directoryPath;
            // Boolean.ToString sends "True" or "False".
            request.Parameters["UseFakeLanguage"] = useFakeLanguage.ToString();

            return this.TrySendAndReceive(request);
        }

        public String LastErrorMessage
        {
            get => this._lastErrorMessage;
            private set => this._lastErrorMessage = value;
        }

        /// <summary>
        /// Runs the same checks and error recording, but throws the response away.
        /// </summary>
        private Boolean TrySendAndReceive(ZalbevanMessageRequest request) => TrySendAndReceive(request, out _);

        private Boolean TrySendAndReceive(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            this.LastErrorMessage = null;

            // Any false result from SendAndReceiveMessage is reported as a timeout, using the
            // configured MessageTimeout.
            if (!this.SendAndReceiveMessage(request, out response))
            {
                this.LastErrorMessage = $"Timeout after {this.MessageTimeout} milliseconds.";
                return false ;
            }

            if (response.Failed)
            {
                // The service's own message is preferred. When it is null or empty, the error code
                // is used instead, for example "Error code 5".
                this.LastErrorMessage = response.ErrorMessage.IsNullOrEmpty() ? $"Error code {response.ErrorCode}" : response.ErrorMessage;

                return false;
            }

            return true;
        }

        /// <summary>
        /// dataObject stays at its default whenever the result is false. LastErrorMessage comes
        /// from the send step or from the deserialization step, whichever failed.
        /// </summary>
        private Boolean TrySendAndReceiveObject<T>(ZalbevanMessageRequest request, out T dataObject)
        {
            dataObject = default(T);

            if (!this.TrySendAndReceive(request, out ZalbevanMessageResponse response))
            {
                return false;
            }

            if (!response.TryGetDataAsObject(out dataObject))
            {
                this.LastErrorMessage = $"Cannot deserialize from response into object {typeof(T).Name}";
                return false;
            }

            return true;
        }


        public Boolean GetDeveloperMode(out Boolean isDeveloperMode)
        {
            // The model is filled from the response data by TrySendAndReceiveObject.
            ControlBusModels.IsDeveloperModeModel model;

            var request = new ZalbevanMessageRequest("GetDeveloperMode");
            if (!this.TrySendAndReceiveObject(request, out model))
            {
                // false is only a placeholder on failure, so callers must check the return value
                // before trusting isDeveloperMode.
                isDeveloperMode = false;
                return false;
            }

            isDeveloperMode = model.IsDeveloperMode;

            return true;
        }

        public Boolean SetDeveloperMode(Boolean isDeveloperMode) => this.SetDeveloperMode(isDeveloperMode, out _);

        public Boolean SetDeveloperMode(Boolean isDeveloperMode, out Boolean isChanging)
        {
            ControlBusModels.SetDeveloperModeModel model;

            var request = new ZalbevanMessageRequest("SetDeveloperMode");
            // The requested mode goes as "True" or "False". isChanging comes from the service's
            // reply, not from this argument.
            request.Parameters["IsDeveloperMode"] = isDeveloperMode.ToString();
            if (!this.TrySendAndReceiveObject(request, out model))
            {
                isChanging = false;
                return false;
            }

            isChanging = model.IsChanging;

            return true;
        }

        /// <summary>
        /// Only events signalled after the reset on entry can wake this method; a signal set
        /// earlier is dropped by that reset. It returns true only when the named event arrives with
        /// data of type T before the deadline.
        /// </summary>
        public Boolean WaitForServiceEvent<T>(String eventName, Int32 timeout, out T eventArgs) where T : class
        {
            eventArgs = default;

            // The outer loop runs once, because its body always ends in a return or a break.
            while (true)
            {
                this._serverEventWaitHandle.Reset();

                // The deadline is fixed once. Each pass then waits only for the time that is left.
                var endDatetime = DateTime.Now.AddMilliseconds(timeout);

                while (this._serverEventWaitHandle.WaitOne(timeout)) // Wait for event or timeout
                {
                    if (eventName.EqualsNoCase(this._serverEventName))
                    {
                        // If the stored data is not a T, the cast gives null, so a matching event
                        // can still return false.
                        eventArgs = this._serverEventArgs as T;

                        if (eventArgs == null)
                        {
                            Tracer.Error($"Service event {eventName} invalid argument type");
                            return false;
                        }

                        return true;
                    }

                    var timeSpan = endDatetime - DateTime.Now;
                    // For example, with timeout 5000 and an unrelated event after 1200 ms, the
                    // next wait is about 3800 ms.
                    timeout = Convert.ToInt32(timeSpan.TotalMilliseconds);
                    if (timeout < 0)
                    {
                        // Once past the deadline the wait becomes WaitOne(0), which returns at
                        // once with the handle's current state.
                        timeout = 0;
                    }

                    // The name and the handle are cleared so the same stored event is not matched
                    // again on the next pass and the next wait really waits.
                    this._serverEventName = null;
                    // Resetting after the check means a known event signalled in between is
                    // dropped, not checked.
                    this._serverEventWaitHandle.Reset();

                    Tracer.Warning($"Still waiting for service event {eventName}, remaining {timeout} ms.");
                }

                Tracer.Error($"Waiting for service event {eventName} timeout.");
                break;
            }
            return false;
        }

        /// <summary>
        /// Only the three known event names are handled here. Any other name returns false and
        /// leaves the stored state unchanged.
        /// </summary>
        protected override Boolean TryPreProcessEvent(ZalbevanMessageEvent @event)
        {
            if (@event.Name.EqualsNoCase(PluginInstallationFinishedEventName))
            {
                this._serverEventArgs = @event.GetDataAsObject<ControlBusPluginInstallationFinishedEventArgs>();
            }
            else if (@event.Name.EqualsNoCase(PluginUninstallationFinishedEventName))
            {
                // Uninstallation data is read into the same type as installation data.
                this._serverEventArgs = @event.GetDataAsObject<ControlBusPluginInstallationFinishedEventArgs>();
            }
            else if (@event.Name.EqualsNoCase(DeveloperModeChangedEventName))
            {
                this._serverEventArgs = @event.GetDataAsObject<ControlBusDeveloperModeChangedEventArgs>();
            }
            else
            {
                return false;
            }

            // The data and name are stored before Set, so a waiter woken by the signal reads
            // values that belong to this event.
            this._serverEventName = @event.Name;
            this._serverEventWaitHandle.Set();

            return true;
        }
        #endregion
    }

    /// <summary>
    /// This class is immutable; both values are fixed when it is constructed.
    /// </summary>
    public class ControlBusDeveloperModeChangedEventArgs : EventArgs
    {
        private readonly Boolean _isDeveloperMode;

        private readonly Boolean _arePluginsReloaded;

        public Boolean IsDeveloperMode => this._isDeveloperMode;

        public Boolean ArePluginsReloaded => this._arePluginsReloaded;

        public ControlBusDeveloperModeChangedEventArgs(Boolean isDeveloperMode, Boolean arePluginsReloaded)
        {
            this._isDeveloperMode = isDeveloperMode;
            this._arePluginsReloaded = arePluginsReloaded;
        }
    }

    /// <summary>
    /// The nested models have settable properties so response data can be deserialized into them.
    /// </summary>
    public class ControlBusModels
    {
        public class IsPluginInstalledModel
        {
            private String _pluginName;

            private Boolean _isPluginInstalled;

            public String PluginName 
            {
                get => this._pluginName;
                set => this._pluginName = value;
            }

            public Boolean IsPluginInstalled
            {
                get => this._isPluginInstalled;
                set => this._isPluginInstalled = value;
            }
        }

        public class IsDeveloperModeModel
        {
            private Boolean _isDeveloperMode;

            public Boolean IsDeveloperMode
            {
                get => this._isDeveloperMode;
                set => this._isDeveloperMode = value;
            }
        }

        /// <summary>
        /// SetDeveloperMode reads only IsChanging from this model.
        /// </summary>
        public class SetDeveloperModeModel
        {
            private Boolean _isDeveloperMode;

            private Boolean _isChanging;

            public Boolean IsDeveloperMode
            {
                get => this._isDeveloperMode;
                set => this._isDeveloperMode = value;
            }

            public Boolean IsChanging
            {
                get => this._isChanging;
                set => this._isChanging = value;
            }
        }
    }

    /// <summary>
    /// This is produced for both the installation-finished and the uninstallation-finished events.
    /// ErrorCode is passed through as received.
    /// </summary>
    public class ControlBusPluginInstallationFinishedEventArgs : EventArgs
    {
        private readonly String _pluginName;

        private readonly Int32 _errorCode;

        public String PluginName => this._pluginName;

        public Int32 ErrorCode => this._errorCode;

        public ControlBusPluginInstallationFinishedEventArgs(String pluginName, Int32 errorCode)
        {
            this._pluginName = pluginName;
            this._errorCode = errorCode;
        }
    }
}

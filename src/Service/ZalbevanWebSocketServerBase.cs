/*
 * Runs a WebSocket server bound to the loopback address. It turns each incoming JSON text message
 * into a WebSocketRequest and dispatches it by name, through reflection, to a handler method on
 * the runtime type. StartServer creates the server, registers a session behavior whose message
 * callback is ProcessMessage, starts listening and can write the chosen port to a file; StopServer
 * removes that file and stops the server. Lookup and request failures go back as an error string
 * to the sending session only. Handler results, and SendEvent notifications, are serialized and
 * broadcast by SendResponse to every connected session. When logging is enabled, each request and
 * response is also written to its own text file.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Derived classes implement Start and expose handlers as instance methods shaped Object
    /// Name(WebSocketRequest). ProcessMessage compares the method name with the request Name using
    /// EqualsNoCase.
    /// </summary>
    public abstract class ZalbevanWebSocketServerBase : IDisposable
    {
        /// <summary>
        /// Null disables WriteMessageToFile. StartServer sets it only when a log directory name is
        /// given and WebSocket logging is enabled.
        /// </summary>
        private String loggingDirectoryPath = null;

        /// <summary>
        /// Set only when StartServer writes a port file, so StopServer knows which file to delete.
        /// </summary>
        private String portFilePath = null;

        private readonly INativeApi nativeApi;

        /// <summary>
        /// Non-null means the server has been created. StartServer returns early while it is set,
        /// and StopServer clears it.
        /// </summary>
        private WebSocketServer webSocketServer = null;

        private bool disposed = false;

        /// <summary>
        /// One settings instance is used both to read requests and to write responses. Because type
        /// names are switched off, no type metadata goes into the JSON.
        /// </summary>
        private readonly WebSocketJsonSerializerSettings JsonSerializerSettings = new WebSocketJsonSerializerSettings();

        public abstract bool Start();
        
        protected INativeApi NativeApi => nativeApi;
        
        protected WebSocketServer WebSocketServer { get => webSocketServer; private set => webSocketServer = value; }

        /// <summary>
        /// Reads 0 before StartServer has created the server and after StopServer has cleared it.
        /// </summary>
        public int Port => this.WebSocketServer?.Port ?? 0;

        public ZalbevanWebSocketServerBase(INativeApi nativeApi) => this.nativeApi = nativeApi;

        public virtual void Stop() => this.StopServer();

        /// <summary>
        /// Returns true if the server was already set up or now listens, and false if no port is
        /// found or any step throws. Order matters: choose the port, prepare logging, create the
        /// server, register the service, start, then write the port file.
        /// </summary>
        protected bool StartServer(int port, String logDirectoryName, String rootPath, String portFileName)
        {
            try
            {
                Tracer.Trace("ZalbevanWebSocketServerBase.StartServer called ...");

                if (this.WebSocketServer != null)
                {
                    Tracer.Warning($"WebSocket server is already running on port {this.Port}");
                    return true;
                }

                // A result of 0 from the helper means no usable port, which aborts the start.
                port = ServiceHelpers.GetFixedOrFreeTcpPort(port);
                if (port == 0)
                {
                    Tracer.Warning("ZalbevanWebSocketServerBase.StartServer: No valid port is available!");
                    return false;
                }

                Tracer.Trace($"ZalbevanWebSocketServerBase.StartServer: Starting server on port {port} ...");

                if (String.IsNullOrEmpty(logDirectoryName))
                {
                    Tracer.Trace("ZalbevanWebSocketServerBase.StartServer: No logging directory");
                }
                else
                {
                    // The directory is deleted on every start, even when logging turns out to be
                    // disabled, so files from an earlier run never mix with the new ones.
                    this.loggingDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), logDirectoryName);
                    IoHelpers.DeleteDirectory(this.loggingDirectoryPath);

                    if (Tracer.IsWebSocketLoggingEnabled())
                    {
                        Tracer.Trace("ZalbevanWebSocketServerBase.StartServer: Logging enabled");
                    }
                    else
                    {
                        // Clearing the path turns every later WriteMessageToFile call into a
                        // no-op.
                        this.loggingDirectoryPath = null;
                        Tracer.Trace("ZalbevanWebSocketServerBase.StartServer: No logging");
                    }
                }

                // Binding to IPAddress.Loopback means only clients on the same machine can
                // connect.
                this.WebSocketServer = new WebSocketServer(IPAddress.Loopback, port);

                this.WebSocketServer.Log.EnableTraces();

                // We need to add this WebSocket service before we start the server
                this.WebSocketServer.AddWebSocketService<ZalbevanWebSocketSession>(rootPath, svc => svc.SetCallbacks(this.ProcessMessage, () => { }));

                // The initializer registered above gives each new session ProcessMessage as its
                // message handler and a no-op close handler. The port file is written only after
                // Start succeeds, so it never names a port that is not listening.
                this.WebSocketServer.Start();

                // Write the port to the port file
                if (String.IsNullOrEmpty(portFileName) == false)
                {
                    // The file holds the bound port as decimal text, for example 52731, read from
                    // Port after Start.
                    this.portFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName);
                    IoHelpers.WriteTextFile(this.portFilePath, this.Port.ToString());
                }

                Tracer.Trace($"ZalbevanWebSocketServerBase.StartServer: Server listening on port {this.Port}");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("ZalbevanWebSocketServerBase.StartServer caught an exception: ", ex);
            }

            return false;
        }

        /// <summary>
        /// Does nothing if the server is not set. The port file is deleted before the server stops,
        /// and the field is cleared afterwards so Port reads 0. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        protected void StopServer()
        {
            try
            {
                if (this.WebSocketServer != null)
                {
                    Tracer.Trace($"ZalbevanWebSocketServerBase.StopServer: Stopping server on port {this.Port} ...");

                    if (String.IsNullOrEmpty(this.portFilePath) == false)
                    {
                        IoHelpers.DeleteFile(this.portFilePath);
                    }

                    this.WebSocketServer.Stop();
                    this.WebSocketServer = null;

                    Tracer.Trace("ZalbevanWebSocketServerBase.StopServer called ...");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("ZalbevanWebSocketServerBase.StopServer caught an exception: ", ex);
            }
        }

        /// <summary>
        /// The return value is what OnMessage sends back to the calling session, and null means
        /// send nothing now. Only errors come back this way: a successful lookup returns null, and
        /// the handler's result arrives later through SendResponse. If deserialization throws,
        /// request stays null and the error response carries Id -1 and an empty Name.
        /// </summary>
        private String ProcessMessage(String requestString)
        {
            WebSocketRequest request = null;

            try
            {
                request = this.DeserializeRequest<WebSocketRequest>(requestString);
                // Passing -1 as responseTime makes the log file name end in REQUEST.
                this.WriteMessageToFile(request.Id, request.Name, requestString, -1);
              
                // GetType gives the runtime derived type, so handlers declared there are found.
                // Reflection does not return private methods declared on base classes. A candidate
                // needs exactly one WebSocketRequest parameter and a declared return type of
                // exactly Object. ProcessMessage itself never matches because its parameter is
                // String. When more than one method matches, the first one returned is used.
                var methodInfo = this.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(method =>
                {
                    var parameters = method.GetParameters();
                  
                    // Check parameters and return type
                    if (parameters.Length != 1 || parameters[0].ParameterType != typeof(WebSocketRequest)|| method.ReturnType != typeof(Object))
                    {
                        return false;
                    }

                    // Check the name
                    if (method.Name.EqualsNoCase(request.Name) == false)
                    {
                        return false;
                    }

                    return true;

                }).FirstOrDefault();

                // An unknown name is answered at once, and only to the session that sent the
                // request.
                if (methodInfo == null)
                {
                    return this.GetErrorResponseString(request, new ZalbevanException($"Handler for {request.Name} cannot be found!"));
                }

                // Returns null because the result is broadcast to all sessions by ExecuteMethod,
                // so clients must match responses by Id.
                this.ExecuteMethod(request, methodInfo);
                return null;
            }
            catch (TargetInvocationException tiex) // Catch specific exception first!
            {
                return this.GetErrorResponseString(request, tiex.InnerException ?? tiex);
            }
            catch (Exception ex)
            {
                return this.GetErrorResponseString(request, ex);
            }
        }

        /// <summary>
        /// The handler call is passed to Helpers.StartNewTask. A null result becomes a
        /// MethodReturnedNull error and a Boolean false becomes MethodReturnedFalse. True, or any
        /// other non-null object, becomes Data of a successful response, so a handler returning
        /// true gives Data true.
        /// </summary>
        private void ExecuteMethod(WebSocketRequest request, MethodInfo methodInfo) =>
            Helpers.StartNewTask(() =>
            {
                WebSocketResponse response = null;

                try
                {
                    Tracer.Trace($"ZalbevanWebSocketServerBase.ExecuteMethod: Executing {request.Name} for session ...");

                    var dataObj = methodInfo.Invoke(this, new Object[] { request });
                    if (dataObj == null)
                    {
                        response = this.GetErrorResponse(request, new ZalbevanException("MethodReturnedNull"));
                    }
                    else if (dataObj is Boolean boolResult && boolResult == false)
                    {
                        response = this.GetErrorResponse(request, new ZalbevanException("MethodReturnedFalse"));
                    }
                    else
                    {
                        response = new WebSocketResponse(request, dataObj);
                    }
                }
                catch (TargetInvocationException tiex) // Catch specific exception first!
                {
                    // MethodInfo.Invoke wraps exceptions thrown by the handler, so the inner
                    // exception is used. That way the client sees the handler's own message and,
                    // for ZalbevanException, its error code.
                    response = this.GetErrorResponse(request, tiex.InnerException ?? tiex);
                }
                catch (Exception ex)
                {
                    response = this.GetErrorResponse(request, ex);
                }

                // If GetErrorResponse failed, response is null. SendResponse then throws inside
                // its own try, logs a warning and sends nothing.
                this.SendResponse(response);
            });

        /// <summary>
        /// Events use Id 0 and ResponseTime 0, so SendResponse skips the timing trace. Their log
        /// file name still ends in RESPONSE because 0 is not negative.
        /// </summary>
        protected void SendEvent(String name, Object data)
        {
            Tracer.Trace($"ZalbevanWebSocketServerBase.SendEvent: Notifying all sessions that Event {name} has occurred");

            var response = new WebSocketResponse(0, name, data); // Event messages don't have a Request ID

            this.SendResponse(response);
        }

        /// <summary>
        /// Deserialized from each text message. Id lets clients match the broadcast response, Name
        /// picks the handler, Parameters holds string arguments and Data holds an arbitrary JSON
        /// value.
        /// </summary>
        public class WebSocketRequest
        {
            public Int32 Id { get; set; }

            public String Name { get; set; }

            /// <summary>
            /// Set when the request object is constructed, that is during deserialization.
            /// WebSocketResponse measures elapsed milliseconds from it.
            /// </summary>
            public Int64 CreatedTicks { get; set; } = DateTime.Now.Ticks;

            /// <summary>
            /// OrdinalIgnoreCase means "deviceType" and "DeviceType" find the same entry.
            /// </summary>
            private readonly Dictionary<String, String>  parameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<String, String> Parameters => this.parameters;

            /// <summary>
            /// Newtonsoft deserializes an Object-typed member as a JObject for JSON objects, a
            /// JArray for arrays, or a primitive such as String or Int64. The accessors below
            /// depend on this.
            /// </summary>
            public Object Data { get; set; }

            public String GetDataAsString() => this.Data as String;

            /// <summary>
            /// Returns null when Data is not a JArray, for example a single string.
            /// </summary>
            public String[] GetDataAsStringArray() => (this.Data as JArray)?.ToObject<String[]>();

            public T[] GetDataAsArray<T>() => (this.Data as JArray)?.ToObject<T[]>();

            public Dictionary<String, String> GetDataAsStringDictionary() => (this.Data as JObject)?.ToObject<Dictionary<String, String>>();

            /// <summary>
            /// A direct type match is tried first, then conversion from a JObject. A JArray or a
            /// mismatched primitive fails: for example, T of Int32 with Data holding the Int64 5
            /// matches neither case. Conversion exceptions are logged, and a null result also
            /// counts as failure, leaving value at default(T).
            /// </summary>
            public Boolean TryGetDataAsObject<T>(out T value)
            {
                value = default(T);
                var success = false;

                try
                {
                    switch (this.Data)
                    {
                        case T objValue:
                        {
                            value = objValue;
                            success = true;
                            break;
                        }

                        case JObject jObject:
                        {
                            value = jObject.ToObject<T>();
                            success = true;
                            break;
                        }
                    }               
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Conversion Exception 1");
                }

                // For a value type T, value is never null, so only success decides.
                if (success && value != null)
                {
                    return true;
                }

                Tracer.Warning("Conversion Exception 2");
                value = default(T);
                return false;
            }

            /// <summary>
            /// Throws ZalbevanException with the target type name. Through ExecuteMethod, that
            /// message and code reach the client.
            /// </summary>
            public T GetDataAsObject<T>()
            {
                if (this.TryGetDataAsObject<T>(out var value) == false)
                {
                    throw new ZalbevanException($"Cannot convert request data into object of type {typeof(T).Name}");
                }

                return value;
            }

            /// <summary>
            /// Returns default(T) on every failure, which cannot be told apart from a real default
            /// value.
            /// </summary>
            public T GetDataAsObjectOrDefault<T>()
            {
                if (this.TryGetDataAsObject<T>(out var value) == false)
                {
                    return default(T);
                }
                
                return value;
            }

            /// <summary>
            /// A key that is present counts as found even when its value is null.
            /// </summary>
            public Boolean TryGetParameterString(String parameterName, out String value)
            {
                if (this.Parameters.ContainsKey(parameterName))
                {
                    value = this.Parameters[parameterName];
                    return true;
                }

                Tracer.Trace($"Parameter {parameterName} not found, returning null");
                value = null;                
                return false;
            }

            public String GetParameterString(String parameterName, String defaultValue = null) => 
                this.TryGetParameterString(parameterName, out var value) ? value : defaultValue;

            /// <summary>
            /// Both a missing key and an unparsable value leave -1. For example, "12" gives 12,
            /// while "abc" logs a warning and gives -1.
            /// </summary>
            public Boolean TryGetParameterInt32(String parameterName, out Int32 value)
            {
                if (this.TryGetParameterString(parameterName, out var stringValue))
                {
                    if (Int32.TryParse(stringValue, out value))
                    {
                        return true;
                    }

                    Tracer.Warning($"Parameter value {stringValue} cannot be converted to type Int32, returning default value");
                }

                value = -1;
                return false;
            }

            /// <summary>
            /// Returns defaultValue, -1 unless given, whether the key is missing or the value
            /// cannot be parsed.
            /// </summary>
            public Int32 GetParameterInt32(String parameterName, Int32 defaultValue = -1) =>
               this.TryGetParameterInt32(parameterName, out var value) ? value : defaultValue;

            /// <summary>
            /// Boolean.TryParse accepts "true" or "False" in any case, but not "1" or "yes".
            /// </summary>
            public Boolean TryGetParameterBoolean(String parameterName, out Boolean value)
            {
                if (this.TryGetParameterString(parameterName, out var stringValue))
                {
                    if (Boolean.TryParse(stringValue, out value))
                    {
                        return true;
                    }

                    Tracer.Warning($"Parameter value {stringValue} cannot be converted to type Boolean, returning default value");
                }

                value = false;
                return false;
            }

            public Boolean GetParameterBoolean(String parameterName, Boolean defaultValue = false) => 
                this.TryGetParameterBoolean(parameterName, out var value) ? value : defaultValue;

            /// <summary>
            /// Required form: a missing parameter throws from GetRequiredParameterString, and a
            /// value that maps to Unknown throws the same parameter exception.
            /// </summary>
            public DeviceType GetDeviceType()
            {
                var deviceType = this.GetRequiredParameterString("DeviceType").ToDeviceType();
                if (deviceType != DeviceType.Unknown)
                {
                    return deviceType;
                }

                throw this.GetParameterException("DeviceType");
            }

            /// <summary>
            /// Optional form: a missing or unparsable value returns defaultDeviceType instead of
            /// throwing.
            /// </summary>
            public DeviceType GetDeviceType(DeviceType defaultDeviceType) =>
                this.GetParameterString("DeviceType").TryParseDeviceType(out var deviceType) ? deviceType : defaultDeviceType;

            public String GetApplicationName() => this.GetRequiredParameterString("ApplicationName");

            public String GetProfileName() => this.GetRequiredParameterString("ProfileName");

            public String GetModeName() => this.GetRequiredParameterString("ModeName");

            public String GetWorkspaceName() => this.GetRequiredParameterString("WorkspaceName");

            public String GetPageName() => this.GetRequiredParameterString("PageName");

            /// <summary>
            /// Unlike the other getters here this one is optional, returning -1 when PageIndex is
            /// missing or not an integer.
            /// </summary>
            public Int32 GetPageIndex() => this.GetParameterInt32("PageIndex");

            public Int32 GetControlIndex() => this.GetRequiredParameterInt32("ControlIndex");

            public DeviceControlActionType GetActionType() => this.GetRequiredParameterEnum<DeviceControlActionType>("ActionType");

            public String GetActionName() => this.GetRequiredParameterString("ActionName");

            public String GetTemplateName() => this.GetRequiredParameterString("TemplateName");

            public String GetParameterName() => this.GetRequiredParameterString("ParameterName");
            
            public String GetParameterValue() => this.GetRequiredParameterString("ParameterValue");

            public String GetMacroName() => this.GetRequiredParameterString("MacroName");

            public String GetDisplayName() => this.GetRequiredParameterString("DisplayName");

            public String GetDescription() => this.GetRequiredParameterString("Description");

            public String GetPluginName() => this.GetRequiredParameterString("PluginName");

            public PluginImageSize GetImageSize() => this.GetRequiredParameterEnum<PluginImageSize>("ImageSize");

            /// <summary>
            /// Any failure, whether the parameter is missing, the Base64 text is bad or creation
            /// fails, is logged and replaced by the parameter exception for parameterName.
            /// </summary>
            public BitmapImage GetImage(String parameterName)
            {
                try
                {
                    if (BitmapImage.TryCreateFromBase64String(this.GetRequiredParameterString(parameterName), out var bitmap) == false)
                    {
                        throw new Exception();
                    }

                    return bitmap;
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "GetImageParameter Exception");
                    throw this.GetParameterException(parameterName);
                }
            }

            public String GetUserName() => this.GetRequiredParameterString("UserName");

            public String GetPassword() => this.GetRequiredParameterString("Password");

            public String GetAccountType() => this.GetRequiredParameterString("AccountType");

            public String GetAccountId() => this.GetRequiredParameterString("AccountId");

            public String GetSerialNumber() => this.GetRequiredParameterString("SerialNumber");

            public String GetFileName() => this.GetRequiredParameterString("FileName");

            public String GetProcessOrBundleName() => this.GetRequiredParameterString("ProcessOrBundleName");

            public String GetApplicationDisplayName() => this.GetRequiredParameterString("ApplicationDisplayName");

            public String GetProfileDisplayName() => this.GetRequiredParameterString("ProfileDisplayName");

            public String GetDynamicPageName() => this.GetRequiredParameterString("DynamicPageName");

            public String GetDynamicPagePluginName() => this.GetRequiredParameterString("DynamicPagePluginName");

            public String GetDeviceId() => this.GetRequiredParameterString("DeviceId");

            public String GetDeviceName() => this.GetRequiredParameterString("DeviceName");

            public String GetDeviceMcuId() => this.GetRequiredParameterString("DeviceMcuId");

            public String GetSettingName() => this.GetRequiredParameterString("SettingName");

            public String GetSettingValue() => this.GetRequiredParameterString("SettingValue");

            /// <summary>
            /// Optional: returns null when DefaultValue is missing.
            /// </summary>
            public String GetDefaultValue() => this.GetParameterString("DefaultValue");

            public Boolean GetEnable() => this.GetRequiredParameterBoolean("Enable");

            public String GetSnapshotId() => this.GetRequiredParameterString("SnapshotId");

            public String GetOldName() => this.GetRequiredParameterString("OldName");

            public String GetNewName() => this.GetRequiredParameterString("NewName");

            public String GetGroupName() => this.GetRequiredParameterString("GroupName");

            /// <summary>
            /// The message says "missing" even when the value was present but could not be parsed.
            /// The error code is always the invalid-parameter code.
            /// </summary>
            private Exception GetParameterException(String parameterName) => 
                new ZalbevanWebSocketException($"Required parameter {parameterName} is missing", ZalbevanErrorCodes.LkqInvalidParameterException);      

            public String GetRequiredParameterString(String parameterName) => 
                this.TryGetParameterString(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);

            public Int32 GetRequiredParameterInt32(String parameterName) =>
                this.TryGetParameterInt32(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);

            public Boolean GetRequiredParameterBoolean(String parameterName) =>
                this.TryGetParameterBoolean(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);

            /// <summary>
            /// A missing parameter leaves parameterValue null, and Enum.TryParse then fails, so
            /// missing and invalid values throw alike. Matching ignores case. Enum.TryParse also
            /// accepts numeric text such as "2" even when no member has that value.
            /// </summary>
            public T GetRequiredParameterEnum<T>(String parameterName) where T : struct, IConvertible
            {
                this.TryGetParameterString(parameterName, out var parameterValue);

                if (Enum.TryParse(parameterValue, true, out T value) == false) 
                {
                    throw this.GetParameterException(parameterName);
                }

                return value;
            }
        }

        /// <summary>
        /// Inherits the shared Zalbevan settings and changes only type-name handling for WebSocket
        /// traffic.
        /// </summary>
        private class WebSocketJsonSerializerSettings : ZalbevanJsonSerializerSettings
        {
            public WebSocketJsonSerializerSettings() : base()
            {
                this.TypeNameHandling = TypeNameHandling.None;
             
            }
        }

        /// <summary>
        /// Serialized for both handler results and events. Failed, ErrorMessage and ErrorCode are
        /// filled only by the error constructor, and successful responses keep false, an empty
        /// message and 0.
        /// </summary>
        public class WebSocketResponse
        {
            public Int32 Id { get; set; }

            public String Name { get; set; }

            public Int64 ResponseTime { get; set; }

            public Object Data { get; set; }

            public Boolean Failed { get; set; } = false;

            public String ErrorMessage { get; set; } = "";

            public Int32 ErrorCode { get; set; }

            /// <summary>
            /// Used for events; ResponseTime stays 0.
            /// </summary>
            public WebSocketResponse(Int32 id, String name, Object data)
            {
                this.Id = id;
                this.Name = name;
                this.Data = data;
			}

            /// <summary>
            /// A null request gives Id -1, an empty Name and time 0. Otherwise elapsed ticks are
            /// divided by 10,000 ticks per millisecond: a request created 25,000,000 ticks earlier
            /// reports 2500 ms.
            /// </summary>
            public WebSocketResponse(WebSocketRequest request)
            {
                this.Id = request?.Id ?? -1;
                this.Name = request?.Name ?? "";
                this.ResponseTime = request != null ? (DateTime.Now.Ticks - request.CreatedTicks) / TimeSpan.TicksPerMillisecond : 0;
            }

            public WebSocketResponse(WebSocketRequest request, Object data) : this(request) => this.Data = data;

            public WebSocketResponse(WebSocketRequest request, String errorMessage, Int32 errorCode) : this(request)
            {
                this.Failed = true;
                this.ErrorMessage = errorMessage;
                this.ErrorCode = errorCode;
            }
        }

        /// <summary>
        /// Carries an int code that GetErrorResponse copies into the response. Constructing one
        /// writes a warning to the trace.
        /// </summary>
        private class ZalbevanWebSocketException : Exception
        {
            /// <summary>
            /// Defaults to -1, but the constructor always overwrites it with the enum value cast to
            /// int.
            /// </summary>
            public Int32 ErrorCode { get; set; } = -1;

            public ZalbevanWebSocketException(String errorMessage, ZalbevanErrorCodes errorCode = ZalbevanErrorCodes.GenericError) : base(errorMessage)
            {
                this.ErrorCode = (Int32)errorCode;
                Tracer.Warning($"ZalbevanWebSocketException: ErrorCode={this.ErrorCode} ({errorCode}), Message={errorMessage}");
            }
        }

        /// <summary>
        /// WebSocketSharp creates one instance per connection and runs the initializer passed to
        /// AddWebSocketService on it. SetCallbacks must therefore run before any message or close
        /// event reaches the session.
        /// </summary>
        private class ZalbevanWebSocketSession : WebSocketBehavior
        {
            private Func<String, String> messageHandler;

            private Action closeHandler;

            public void SetCallbacks(Func<String, String> messageHandler, Action closeHandler)
            {
                this.messageHandler = messageHandler;
                this.closeHandler = closeHandler;
            }

            protected override void OnOpen()
            {
                Tracer.Trace("ZalbevanWebSocketSession.OnOpen called");
            }

            protected override void OnClose(CloseEventArgs e)
            {
                Tracer.Trace($"ZalbevanWebSocketSession.OnClose called: {e.Reason}, {e.Code}, {e.WasClean}");
                this.closeHandler();
            }

            protected override void OnError(WebSocketSharp.ErrorEventArgs e)
            {
                Tracer.Trace($"ZalbevanWebSocketSession.OnError called: {e.Message}, {e.Exception?.GetType()?.Name ?? ""}, {e.Exception?.Message ?? ""}");
            }

            /// <summary>
            /// Only text frames reach the handler. A non-null result is sent back to this session
            /// alone, unlike SendResponse, which broadcasts. Binary and ping frames are only
            /// traced.
            /// </summary>
            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                {
                    Tracer.Trace("ZalbevanWebSocketSession.OnMessage called: " + e.Data.GetExtract(128));

                    // Call the handler to get the response string and send the response to the client
                    var responseString = this.messageHandler(e.Data);
                    if (responseString != null)
                    {
                        Tracer.Trace("ZalbevanWebSocketSession.OnMessage sending response: " + responseString.GetExtract(128));
                        this.Send(responseString);
                    }
                }
                else if (e.IsBinary)
                {
                    Tracer.Trace($"ZalbevanWebSocketSession.OnMessage called, recd {e.RawData.Length} bytes of BINARY data");
                }
                else if (e.IsPing)
                {
                    Tracer.Trace("ZalbevanWebSocketSession.OnMessage called, recd PING data");
                }
                else
                {
                    Tracer.Trace("ZalbevanWebSocketSession.OnMessage called: TEXT but not handled");
                }
            }
        }

        /// <summary>
        /// Every response is serialized, logged and written to every session of every registered
        /// service host, not just the requester. A response time of 0 skips the timing trace, so
        /// events and responses under one millisecond do not appear there. Any exception is logged
        /// and the send is abandoned.
        /// </summary>
        private void SendResponse(WebSocketResponse response)
        {
            try
            {
                if (response.ResponseTime > 0)
                {
                    Tracer.Trace($"ZalbevanWebSocketServerBase.SendResponse: Sending response RequestId={response.Id}, Name={response.Name}, Time={response.ResponseTime}ms");
                }

                var responseString = this.SerializeResponse(response);
                this.WriteMessageToFile(response.Id, response.Name, responseString, response.ResponseTime);
              
                // After StopServer the server is null, so the pattern fails and nothing is sent.
                if (this.WebSocketServer?.WebSocketServices?.Count is Int32 serviceCount && serviceCount > 0)
                {
                    foreach (var host in this.WebSocketServer.WebSocketServices.Hosts)
                    {
                        foreach (var session in host.Sessions.Sessions)
                        {
                            session.Context.WebSocket.Send(responseString);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ZalbevanWebSocketServerBase.SendResponse caught an exception");
            }
        }

        /// <summary>
        /// Returns null when serialization fails, and OnMessage then sends nothing to the client.
        /// </summary>
        private String GetErrorResponseString(WebSocketRequest request, Exception ex)
        {
            try
            {
                return this.SerializeResponse(this.GetErrorResponse(request, ex));
            }
            catch(Exception serializeEx)
            {
                Tracer.Warning(serializeEx, "ZalbevanWebSocketServerBase.GetErrorResponseString caught an exceptioin while serializing!");
                return null;
            }
        }

        /// <summary>
        /// Returns null if building the response throws. A null request still yields a response,
        /// with Id -1 and an empty Name.
        /// </summary>
        private WebSocketResponse GetErrorResponse(WebSocketRequest request, Exception ex)
        {
            try
            {
                Tracer.Warning($"ZalbevanWebSocketServerBase.GetErrorResponse: Id={request?.Id}, Name={request?.Name}", ex);

                // ZalbevanException and ZalbevanWebSocketException carry a code; every other exception reports -1.
                var statusCode = ex is ZalbevanException zalbevanEx ? zalbevanEx.ErrorCode : ex is ZalbevanWebSocketException wsEx ? wsEx.ErrorCode : -1;
                return new WebSocketResponse(request, ex.Message, statusCode);
            }
            catch (Exception newEx)
            {
                Tracer.Warning(newEx, "ZalbevanWebSocketServerBase.GetErrorResponse caught an exception!");
                return null;
            }
        }

        /// <summary>
        /// File names follow timestamp-id-name-kind.txt, where kind is REQUEST for -1 and RESPONSE
        /// for 0 or more. For example, id 7 and name "Get/Profile" give
        /// "...-7-Get_Profile-RESPONSE.txt".
        /// </summary>
        private void WriteMessageToFile(Int32 id, String name, String message, Int64 responseTime)
        {            
            if (String.IsNullOrEmpty(this.loggingDirectoryPath))
            {
                return;
            }

            try
            {
                var path = Path.Combine(this.loggingDirectoryPath, $"{Tracer.GetDateTime()}-{id}-{ToFileNamePart(name)}-{(responseTime >= 0 ? "RESPONSE" : "REQUEST")}.txt");

                // A trailing separator is added before the prefix test so that a sibling directory
                // such as "LogsX" cannot pass as a child of "Logs".
                var directoryPath = Path.GetFullPath(this.loggingDirectoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(path).StartsWith(directoryPath, StringComparison.Ordinal) == false)
                {
                    Tracer.Warning($"WriteMessageToFile Id={id}, Name={name}: file path is outside of the logging directory");
                    return;
                }

                // The directory is created on demand because StartServer deletes it and does not
                // recreate it.
                IoHelpers.EnsureDirectoryExists(this.loggingDirectoryPath);
                File.WriteAllText(path, message);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"WriteMessageToFile Id={id}, Name={name}, Time={responseTime} exception");
            }
        }

        /// <summary>
        /// Replaces both slash kinds and every platform-invalid file name character with '_'. Null
        /// or empty input is returned unchanged, which gives an empty name segment in the file
        /// name.
        /// </summary>
        private static String ToFileNamePart(String name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return name;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (chars[i] == '/' || chars[i] == '\\' || Array.IndexOf(invalidChars, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }

            return new String(chars);
        }

        /// <summary>
        /// Also used by GetErrorResponseString, so the error strings sent straight back to a
        /// session have the same JSON shape as broadcast responses.
        /// </summary>
        private String SerializeResponse(Object response) => JsonConvert.SerializeObject(response, this.JsonSerializerSettings);

        private T DeserializeRequest<T>(String requestString) => JsonConvert.DeserializeObject<T>(requestString, this.JsonSerializerSettings);

        #region IDisposable Implementation

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Stop is virtual, so an override in a
        /// derived class runs during disposal.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (this.disposed == false)
            {
                if (disposing)
                {
                    this.Stop();
                }

                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

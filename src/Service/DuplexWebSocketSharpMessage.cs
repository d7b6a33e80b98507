namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Base class for all duplex messages.
    /// </summary>
    public class DuplexWebSocketMessage
    {
        private DuplexWebSocketMessageType messageType;
        
        private Int32 id;
        
        private String name;

        /// <summary>
        /// Type of message.
        /// </summary>
        public DuplexWebSocketMessageType MessageType
        {
            get => this.messageType;
            set => this.messageType = value;
        }

        /// <summary>
        /// Unique message identifier, which is automatically generated on request and forwarded on response.
        /// </summary>
        public Int32 Id
        {
            get => this.id;
            set => this.id = value;
        }

        /// <summary>
        /// Name of request/response/event message.
        /// </summary>
        public String Name
        {
            get => this.name;
            set => this.name = value;
        }
    }

    /// <summary>
    /// Base class for all duplex messages.
    /// </summary>
    public abstract class DuplexWebSocketMessageBase : DuplexWebSocketMessage
    {
        private String clientId;

        /// <summary>
        /// The class constructor.
        /// </summary>
        protected DuplexWebSocketMessageBase()
        {
        }

        /// <summary>
        /// Ticks count as the duplex message has been created.
        /// </summary>
        private readonly Int64 createdTicks = DateTime.Now.Ticks;

        /// <summary>
        /// Client id.
        /// </summary>
        public String ClientId
        {
            get => this.clientId;
            // The setter is internal, so only this assembly can change the receiver after the
            // message is built.
            internal set => this.clientId = value;
        }

        /// <summary>
        /// Ticks count as the duplex message has been created.
        /// </summary>
        public Int64 CreatedTicks => this.createdTicks;

        /// <summary>
        /// Data object which depends on type of request/response/event.
        /// </summary>
        private Object data;

        /// <summary>
        /// Data object which depends on type of request/response/event.
        /// </summary>
        public Object Data
        {
            get => this.data;
            set => this.data = value;
        }

        /// <summary>
        /// Returns the data as a string if data is directly a string.
        /// Otherwise returns null.
        /// </summary>
        public String GetDataAsString()
        {
            return this.Data as String;
        }

        /// <summary>
        /// Returns the data as an array of strings if data is of type JArray.
        /// Otherwise returns null.
        /// </summary>
        public String[] GetDataAsStringArray()
        {
            return this.GetDataAsArray<String>();
        }

        /// <summary>
        /// Returns the data as an array of specified type if data is of type JArray.
        /// Otherwise returns null.
        /// </summary>
        public T[] GetDataAsArray<T>()
        {
            // Only JArray data converts. A T[] assigned directly to Data gives null, and so does a
            // JArray whose items do not fit T.
            return (this.Data as JArray)?.ToObject<T[]>();
        }

        /// <summary>
        /// Returns the data as a dictionary of strings if data is of type JObject.
        /// Otherwise returns null.
        /// </summary>
        public Dictionary<String, String> GetDataAsStringDictionary()
        {
            // Only JObject data converts. Non-string values are converted to strings by the
            // serializer, and nested objects cause a failure.
            return (this.Data as JObject)?.ToObject<Dictionary<String, String>>();
        }

        /// <summary>
        /// Tries to cast the specified object to a target type T. If that fails,
        /// it tries to create an instance of target type T from the JObject.
        /// </summary>
        /// <typeparam name="T">Type of expected object.</typeparam>
        /// <param name="value">A casted or deserialized object or null if unsucessful.</param>
        /// <returns>True if sucessful, false otherwise.</returns>
        public Boolean TryGetDataAsObject<T>(out T value)
        {
            value = default(T);
            var success = false;

            try
            {
                // A direct type match is tried first, so data that is already a T is returned as
                // is, with no copy.
                if (this.Data is T typedData)
                {
                    value = typedData;
                    success = true;
                }
                else if (this.Data is JObject jsonObject)
                {
                    value = jsonObject.ToObject<T>();
                    success = true;
                }
            }
            catch (Exception e)
            {
                // A conversion exception is logged rather than thrown. value then stays default,
                // and the check below reports failure.
                Tracer.Warning(e, "Can't convert from received data to specified type");
            }

            // A null result counts as failure, including data that is null to begin with.
            if (success && value != null)
            {
                return true;
            }
            else
            {
                Tracer.Warning("Can't convert from received data to specified type");
                value = default(T);
                return false;
            }
        }

        /// <summary>
        /// Gets the data as a typed object.
        /// </summary>
        /// <typeparam name="T">Expected type of this object.</typeparam>
        public T GetDataAsObject<T>()
        {
            if (this.TryGetDataAsObject<T>(out var obj) == false)
            {
                // An unconvertible value throws instead of returning default.
                throw new ZalbevanException($"The data object cannot be casted to {typeof(T).Name}.", ZalbevanErrorCodes.GenericError);
            }

            return obj;
        }

        /// <summary>
        /// Gets the data as a typed object or a default value.
        /// </summary>
        /// <typeparam name="T">Expected type of this object.</typeparam>
        public T GetDataAsObjectOrDefault<T>()
        {
            if (this.TryGetDataAsObject<T>(out var obj) == false)
            {
                return default(T);
            }

            return obj;
        }

        /// <summary>
        /// Empty list of duplex parameters.
        /// </summary>
        private readonly Dictionary<String, String> parameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parameters attached to request/response/event as key-value pairs.
        /// </summary>
        public Dictionary<String, String> Parameters => this.parameters;

        /// <summary>
        /// Tries to get parameter by the given name.
        /// Returns true and a value if parameter was succesfully
        /// parsed or false and a null if unsuccessful.
        /// </summary>
        public Boolean TryGetParameterString(String parameterName, out String value)
        {
            // A key that is present but holds null still returns true, with a null value.
            if (this.Parameters.ContainsKey(parameterName))
            {
                value = this.Parameters[parameterName];
                return true;
            }
            else
            {
                // A missing key is logged only at trace level. A missing parameter is not treated
                // as a warning.
                Tracer.Trace($"Received request is missing parameter '{parameterName}'");
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Returns a default value if parameter was unsuccessfully parsed.
        /// </summary>
        public String GetParameterString(String parameterName, String defaultValue = null)
        {
            return this.TryGetParameterString(parameterName, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns a value if parameter was successfully parsed.
        /// Otherwise throws an exception.
        /// </summary>
        public String GetRequiredParameterString(String parameterName)
        {
            return this.TryGetParameterString(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Tries to get parameter as an integer by the given name.
        /// Returns true and a value if parameter was succesfully
        /// casted or false and a -1 if unsuccessful.
        /// </summary>
        public Boolean TryGetParameterInt32(String parameterName, out Int32 value)
        {
            if (this.TryGetParameterString(parameterName, out var sValue))
            {
                // The parse uses the current culture and accepts integers only. "12.5" fails, and
                // "2147483648" fails because it overflows.
                if (Int32.TryParse(sValue, out value))
                {
                    return true;
                }
                else
                {
                    Tracer.Warning($"Received request has non-casteable parameter value '{sValue}'");
                }
            }

            // A parameter holding "-1" also returns -1, so callers must check the return value
            // rather than the value to detect failure.
            value = -1;
            return false;
        }

        /// <summary>
        /// Returns a default value if parameter was unsuccessfully parsed.
        /// </summary>
        public Int32 GetParameterInt32(String parameterName, Int32 defaultValue = -1)
        {
            return this.TryGetParameterInt32(parameterName, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns a value if parameter was successfully parsed.
        /// Otherwise throws an exception.
        /// </summary>
        public Int32 GetRequiredParameterInt32(String parameterName)
        {
            // A missing value and an unparsable value both throw the same "missing parameter"
            // exception.
            return this.TryGetParameterInt32(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Tries to get parameter as a boolean by the given name.
        /// Returns true and a value if parameter was succesfully
        /// casted or false and a false if unsuccessful.
        /// </summary>
        public Boolean TryGetParameterBoolean(String parameterName, out Boolean value)
        {
            if (this.TryGetParameterString(parameterName, out var sValue))
            {
                // The parse accepts "true" or "false" in any case, with surrounding spaces. "1"
                // and "yes" fail.
                if (Boolean.TryParse(sValue, out value))
                {
                    return true;
                }
                else
                {
                    Tracer.Warning($"Received request has non-casteable parameter value '{sValue}'");
                }
            }

            value = false;
            return false;
        }

        /// <summary>
        /// Returns a default value if parameter was unsuccessfully parsed.
        /// </summary>
        public Boolean GetParameterBoolean(String parameterName, Boolean defaultValue = false)
        {
            return this.TryGetParameterBoolean(parameterName, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns a value if parameter was successfully parsed.
        /// Otherwise throws an exception.
        /// </summary>
        public Boolean GetRequiredParameterBoolean(String parameterName)
        {
            return this.TryGetParameterBoolean(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Tries to get parameter as an enum by the given name.
        /// Returns true and a value if parameter was succesfully
        /// casted or false and a default(T) if unsuccessful.
        /// </summary>
        public Boolean TryGetParameterEnum<T>(String parameterName, out T value)
            where T : struct, IConvertible
        {
            if (this.TryGetParameterString(parameterName, out var sValue))
            {
                // The parse is case-insensitive and also accepts numeric strings. That includes
                // numbers that match no declared member, for example "42".
                if (Enum.TryParse(sValue, true, out value))
                {
                    return true;
                }
                else
                {
                    Tracer.Warning($"Received request has non-casteable parameter value '{sValue}'");
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Returns a default value if parameter was unsuccessfully parsed.
        /// </summary>
        public T GetParameterEnum<T>(String parameterName, T defaultValue = default(T))
            where T : struct, IConvertible
        {
            return this.TryGetParameterEnum<T>(parameterName, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns a value if parameter was successfully parsed.
        /// Otherwise throws an exception.
        /// </summary>
        public T GetRequiredParameterEnum<T>(String parameterName)
            where T : struct, IConvertible
        {
            return this.TryGetParameterEnum<T>(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Returns a standard missing parameter exception object to be thrown by the code.
        /// </summary>
        public Exception GetParameterException(String parameterName)
        {
            // The exception is returned rather than thrown, so it can be used in throw expressions
            // like the GetRequired methods.
            return new ZalbevanException($"The request command is missing parameter '{parameterName}'", ZalbevanErrorCodes.GenericError);
        }
    }

    /// <summary>
    /// Represents a request message which is sent from WebSocket client.
    /// </summary>
    public class DuplexWebSocketRequest : DuplexWebSocketMessageBase
    {
        /// <summary>
        /// Default class constructor.
        /// </summary>
        public DuplexWebSocketRequest()
        {
            this.MessageType = DuplexWebSocketMessageType.Request;
        }

        /// <summary>
        /// Creates the request with the specified name.
        /// </summary>
        /// <param name="name">Request name (can't contain parameters).</param>
        public DuplexWebSocketRequest(String name)
            : this()
        {
            this.Name = name;
        }

        /// <summary>
        /// Creates the request with the specified name.
        /// </summary>
        /// <param name="clientId">Client identifier in case there are multiple clients.</param>
        /// <param name="name">Request name (can't contain parameters).</param>
        public DuplexWebSocketRequest(String clientId, String name)
            : this(name)
        {
            this.ClientId = clientId;
        }

        /// <summary>
        /// Creates the request with the specified name.
        /// </summary>
        /// <param name="clientId">Client identifier in case there are multiple clients.</param>
        /// <param name="name">Request name (can't contain parameters).</param>
        /// <param name="timeout">Timeout.</param>
        public DuplexWebSocketRequest(String clientId, String name, Int32 timeout)
            : this(clientId, name)
        {
            // The field initializer sets -1 first; only this constructor overwrites it.
            this.timeout = timeout;
        }

        public Int32 Timeout => this.timeout;

        private readonly Int32 timeout = -1;
    }

    /// <summary>
    /// Represents a response message which is sent from WebSocket server.
    /// </summary>
    public class DuplexWebSocketResponse : DuplexWebSocketMessageBase
    {
        /// <summary>
        /// Default class constructor.
        /// </summary>
        public DuplexWebSocketResponse()
            : base()
        {
            this.MessageType = DuplexWebSocketMessageType.Response;
        }

        /// <summary>
        /// Creates a response with the specified ID, name, and optionally data.
        /// </summary>
        /// <param name="id">ID that relates to previously received request.</param>
        /// <param name="name">Return value name.</param>
        /// <param name="data">Return value or null.</param>
        public DuplexWebSocketResponse(Int32 id, String name, Object data)
            : this()
        {
            this.Id = id;
            this.Name = name;
            this.Data = data;
        }

        /// <summary>
        /// Creates a response with the specified ID, name, and optionally data.
        /// </summary>
        /// <param name="request">Request that this response relates to.</param>
        public DuplexWebSocketResponse(DuplexWebSocketMessageBase request)
            : this(request?.Id ?? -1, request?.Name ?? "", null)
        {
            if (request != null)
            {
                // The response goes back only to the client the request came from.
                this.ClientId = request.ClientId;
                // Ticks are 100 ns each, so dividing by 10000 gives milliseconds. A request
                // created 2,500,000 ticks earlier yields 250.
                this.ResponseTime = (DateTime.Now.Ticks - request.CreatedTicks) / TimeSpan.TicksPerMillisecond;
            }
        }

        /// <summary>
        /// Creates a response with the specified ID, name, and optionally data.
        /// </summary>
        /// <param name="request">Request that this response relates to.</param>
        /// <param name="data">Response data or null.</param>
        public DuplexWebSocketResponse(DuplexWebSocketMessageBase request, Object data)
            : this(request)
        {
            this.Data = data;
        }

        /// <summary>
        /// Creates a response with the specified ID, name, and optionally data.
        /// </summary>
        /// <param name="request">Request that this response relates to.</param>
        /// <param name="errorMessage">Error message.</param>
        /// <param name="errorCode">Error code.</param>
        public DuplexWebSocketResponse(DuplexWebSocketMessageBase request, String errorMessage, Int32 errorCode)
            : this(request)
        {
            // An error response keeps the request's Id and Name but has no data.
            this.Failed = true;
            this.ErrorMessage = errorMessage;
            this.ErrorCode = errorCode;
        }

        private Int64 responseTime;

        public Int64 ResponseTime
        {
            get => this.responseTime;
            set => this.responseTime = value;
        }

        private Boolean failed;

        public Boolean Failed
        {
            get => this.failed;
            set => this.failed = value;
        }

        private String errorMessage = "";

        public String ErrorMessage
        {
            get => this.errorMessage;
            set => this.errorMessage = value;
        }

        private Int32 errorCode;

        public Int32 ErrorCode
        {
            get => this.errorCode;
            set => this.errorCode = value;
        }
    }
}

namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Base class for DuplexWebSocket messages.
    /// </summary>
    /// <seealso cref="Zalbevan.Service.DuplexWebSocketMessage" />
    public abstract class DuplexWebSocketMessageBase : DuplexWebSocketMessage
    {
        /// <summary>
        /// Ticks at time of creation.
        /// </summary>
        private readonly Int64 _createdTicks = DateTime.Now.Ticks;

        /// <summary>
        /// All parameters parsed from the message.
        /// </summary>
        private readonly Dictionary<String, String> _parameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the identifier of the client that sent the message.
        /// </summary>
        public String ClientId { get; internal set; }

        /// <summary>
        /// Gets the ticks at the time message was created.
        /// </summary>
        public Int64 CreatedTicks
        {
            get => this._createdTicks;
        }

        /// <summary>
        /// Gets or sets the data associated with the message.
        /// </summary>
        public Object Data { get; set; }

        /// <summary>
        /// Gets the current message data as a string.
        /// </summary>
        /// <returns>The message data as a string, otherwise <c>null</c>.</returns>
        public String GetDataAsString() => this.Data as String;

        /// <summary>
        /// Gets the current message data as a string array.
        /// </summary>
        /// <returns>The message data as a string array, otherwise <c>null</c>.</returns>
        public String[] GetDataAsStringArray() => this.GetDataAsArray<String>();

        /// <summary>
        /// Gets the current message data as an array of a specific type.
        /// </summary>
        /// <typeparam name="T">The element type for the array.</typeparam>
        /// <returns>The message data as an array, otherwise <c>null</c>.</returns>
        public T[] GetDataAsArray<T>() => (this.Data as JArray)?.ToObject<T[]>();

        /// <summary>
        /// Gets the current message data as a string dictionary.
        /// </summary>
        /// <returns>The message data as a string dictionary, otherwise <c>null</c>.</returns>
        public Dictionary<String, String> GetDataAsStringDictionary() => (this.Data as JObject)?.ToObject<Dictionary<String, String>>();

        /// <summary>
        /// Tries to get the data as an object of a specific type.
        /// </summary>
        /// <typeparam name="T">The object type.</typeparam>
        /// <param name="value">If data can be converted to the object type specified, will contain the data object; otherwise <c>null</c>.</param>
        /// <returns><c>true</c> if the data was converted and <paramref name="value"/> is the resulting object; otherwise <c>false</c>.</returns>
        public Boolean TryGetDataAsObject<T>(out T value)
        {
            // Two paths: data already of type T is used directly, and a JObject is converted; any
            // other shape, such as a JArray or a string, leaves the default.
            value = default(T);
            Boolean converted = false;

            try
            {
                Object data = this.Data;

                if (data != null)
                {
                    if (data is T)
                    { 
                        value = (T)data;
                        converted = true;
                    }
                    else if (this.Data is JObject jobject)
                    {
                        value = jobject.ToObject<T>();
                        converted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Conversion errors are logged and swallowed; value stays default and the method
                // reports false below.
                Tracer.Warning(ex, $"{nameof(this.TryGetDataAsObject)}: Message data could not be converted to the specified type.");
            }

            // Success requires a completed conversion, while a null reference result fails.
            if (converted && value != null)
            {
                return true;
            }

            // Logged on every failure, including after the catch, so one failed conversion can
            // produce two warnings.
            Tracer.Warning($"{nameof(this.TryGetDataAsObject)}: Message data could not be converted to the specified type.");

            value = default;

            return false;
        }

        /// <summary>
        /// Gets the current message data as an object of a specific type.
        /// </summary>
        /// <typeparam name="T">The object type.</typeparam>
        /// <returns>The message data as an object, otherwise <c>null</c>.</returns>
        public T GetDataAsObject<T>()
        {
            // Throws instead of returning default, so callers can tell missing data apart from a
            // real default value.
            if (this.TryGetDataAsObject(out T result) == false)
            {
                throw new ZalbevanException($"{nameof(this.GetDataAsObject)}: Message data does not match the specified type ({typeof(T).Name}).", ZalbevanErrorCodes.InternalError);
            }

            return result;
        }

        /// <summary>
        /// Gets the current message data as an object of a specific type or <c>null</c> if not available.
        /// </summary>
        /// <typeparam name="T">The object type.</typeparam>
        /// <returns>The message data as an object, otherwise <c>null</c>.</returns>
        public T GetDataAsObjectOrDefault<T>()
        {
            if (this.TryGetDataAsObject(out T result) == false)
            {
                return default;
            }

            return result;
        }

        /// <summary>
        /// Exposes the live dictionary, so callers that add entries change what the getters below
        /// see.
        /// </summary>
        public Dictionary<String, String> Parameters
        {
            get => this._parameters;
        }

        /// <summary>
        /// Tries to get the value of a string parameter.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="value">If the parameter was present, contains the parsed value. Otherwise <c>null</c>.</param>
        /// <returns><c>true</c> if the parameter was present and <paramref name="value"/> is the parameter value; otherwise <c>false</c>.</returns>
        public Boolean TryGetParameterString(String parameterName, out String value)
        {
            // Lookup ignores case; a present key whose value is null still counts as found and
            // returns null.
            if (this.Parameters.ContainsKey(parameterName))
            {
                value = this.Parameters[parameterName];
                return true;
            }

            // Trace level only, since optional parameters are often missing by design.
            Tracer.Trace($"{nameof(this.TryGetParameterString)}: Parameter '{parameterName}' is not found.");

            value = null;
            return false;
        }

        /// <summary>
        /// Gets the value of a string parameter or a default value if not present.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="defaultValue">The default value (optional). If not specified, default value is null.</param>
        /// <returns>The parameter value, otherwise the default value.</returns>
        public String GetParameterString(String parameterName, String defaultValue = null)
        {
            if (this.TryGetParameterString(parameterName, out String parameterValue) == false)
            {
                return defaultValue;
            }

            return parameterValue;
        }

        /// <summary>
        /// Gets the value of a required string parameter.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <returns>The parameter value. Throws if the parameter is not present.</returns>
        public String GetRequiredParameterString(String parameterName)
        {
            if (this.TryGetParameterString(parameterName, out String parameterValue) == false)
            {
                throw this.GetParameterException(parameterName);
            }

            return parameterValue;
        }

        /// <summary>
        /// Tries to get the value of an int32 parameter.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="value">If the parameter was present, contains the parsed value. Otherwise <c>-1</c>.</param>
        /// <returns><c>true</c> if the parameter was present and <paramref name="value"/> is the parameter value; otherwise <c>false</c>.</returns>
        public Boolean TryGetParameterInt32(String parameterName, out Int32 value)
        {
            if (this.TryGetParameterString(parameterName, out String parsedValue))
            {
                // Parsed with the current culture's rules; "12" and "-5" succeed, while "12.0" or
                // a value beyond Int32 range fails.
                if (Int32.TryParse(parsedValue, out value))
                {
                    return true;
                }

                Tracer.Warning($"{nameof(this.TryGetParameterInt32)}: Parameter value '{parsedValue}' could not be parsed as an int32 value.");
            }

            // Out value is -1 for both a missing and an unparsable parameter, so -1 alone does not
            // mean absent.
            value = -1;

            return false;
        }

        /// <summary>
        /// Gets the value of an int32 parameter or a default value if not present.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="defaultValue">The default value (optional). If not specified, default value is -1.</param>
        /// <returns>The parameter value, otherwise the default value.</returns>
        public Int32 GetParameterInt32(String parameterName, Int32 defaultValue = -1)
        {
            // A present but unparsable value also yields the default rather than an error.
            if (this.TryGetParameterInt32(parameterName, out Int32 parameterValue) == false)
            {
                return defaultValue;
            }

            return parameterValue;
        }

        /// <summary>
        /// Gets the value of a required int32 parameter.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <returns>The parameter value. Throws if the parameter is not present.</returns>
        public Int32 GetRequiredParameterInt32(String parameterName)
        {
            // Throws the "not present" exception even when the parameter is present but not a
            // valid int32.
            if (this.TryGetParameterInt32(parameterName, out Int32 parameterValue) == false)
            {
                throw this.GetParameterException(parameterName);
            }

            return parameterValue;
        }

        /// <summary>
        /// Tries to get the value of a boolean parameter.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="value">If the parameter was present, contains the parsed value. Otherwise <c>false</c>.</param>
        /// <returns><c>true</c> if the parameter was present and <paramref name="value"/> is the parameter value; otherwise <c>false</c>.</returns>
        public Boolean TryGetParameterBoolean(String parameterName, out Boolean value)
        {
            if (this.TryGetParameterString(parameterName, out String parsedValue))
            {
                // Boolean.TryParse takes only "true" or "false" in any case, with surrounding
                // whitespace; "1" or "yes" fails.
                if (Boolean.TryParse(parsedValue, out value))
                {
                    return true;
                }

                Tracer.Warning($"{nameof(this.TryGetParameterBoolean)}: Parameter value '{parsedValue}' could not be parsed as a boolean value.");
            }

            value = false;

            return false;
        }

        /// <summary>
        /// Gets the value of a boolean parameter or a default value if not present.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="defaultValue">The default value (optional). If not specified, default value is false.</param>
        /// <returns>The parameter value, otherwise the default value.</returns>
        public Boolean GetParameterBoolean(String parameterName, Boolean defaultValue = false)
        {
            if (this.TryGetParameterBoolean(parameterName, out Boolean parameterValue) == false)
            {
                return defaultValue;
            }

            return parameterValue;
        }

        /// <summary>
        /// Gets the value of a required boolean parameter.
        /// </summary>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <returns>The parameter value. Throws if the parameter is not present.</returns>
        public Boolean GetRequiredParameterBoolean(String parameterName)
        {
            if (this.TryGetParameterBoolean(parameterName, out Boolean parameterValue) == false)
            {
                throw this.GetParameterException(parameterName);
            }

            return parameterValue;
        }

        /// <summary>
        /// Tries to get the value of an enumeration parameter.
        /// </summary>
        /// <typeparam name="T">The type of enumeration.</typeparam>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="value">If the parameter was present, contains the parsed value. Otherwise the default value.</param>
        /// <returns><c>true</c> if the parameter was present and <paramref name="value"/> is the parameter value; otherwise <c>false</c>.</returns>
        public Boolean TryGetParameterEnum<T>(String parameterName, out T value)
            where T : struct, IConvertible
        {
            if (this.TryGetParameterString(parameterName, out String parsedValue))
            {
                // Matches names case-insensitively and also accepts numeric strings, including
                // numbers that are not defined members of T.
                if (Enum.TryParse<T>(parsedValue, ignoreCase: true, out value))
                {
                    return true;
                }

                Tracer.Warning($"{nameof(this.TryGetParameterEnum)}: Parameter value '{parsedValue}' could not be parsed as an enumeration value.");
            }

            value = default;

            return false;
        }

        /// <summary>
        /// Gets the value of an enumeration parameter or a default value if not present.
        /// </summary>
        /// <typeparam name="T">The type of enumeration.</typeparam>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="defaultValue">The default value (optional).</param>
        /// <returns>The parameter value, otherwise the default value.</returns>
        public T GetParameterEnum<T>(String parameterName, T defaultValue = default)
            where T : struct, IConvertible
        {
            if (this.TryGetParameterEnum(parameterName, out T parameterValue) == false)
            {
                return defaultValue;
            }

            return parameterValue;
        }

        /// <summary>
        /// Throws when the parameter is missing or does not parse as T.
        /// </summary>
        public T GetRequiredParameterEnum<T>(String parameterName)
            where T : struct, IConvertible
        {
            if (this.TryGetParameterEnum(parameterName, out T parameterValue) == false)
            {
                throw this.GetParameterException(parameterName);
            }

            return parameterValue;
        }

        /// <summary>
        /// Returned rather than thrown so callers can write "throw GetParameterException(...)",
        /// keeping the throw visible to flow analysis.
        /// </summary>
        public Exception GetParameterException(String parameterName)
        {
            return new ZalbevanException($"Parameter '{parameterName}' not present.", ZalbevanErrorCodes.ParameterMissing);
        }
    }
}

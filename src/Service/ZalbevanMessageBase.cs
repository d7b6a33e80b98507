/*
 * Holds the fields shared by every message type and gives typed, failure-tolerant access to a
 * message's two payloads: an untyped Data value and a case-insensitive string Parameters map. Data
 * readers expect either a value already of the wanted type or a Newtonsoft JArray or JObject, and
 * convert it on demand. Parameter readers come in three tiers built on each other: TryGet reports
 * success through a Boolean, Get falls back to a default, and GetRequired throws the exception
 * from GetParameterException. Every typed parameter reader starts from TryGetParameterString, so
 * missing keys are traced and unparsable text is logged as a warning.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;

    // Base message

    public class ZalbevanMessageBase
    {
        // Message data available to all message classes

        public ZalbevanMessageType MessageType { get; set; }
        public Int32 Id { get; set; }
        public String ChannelName { get; set; }
        public String Name { get; set; }
        /// <summary>
        /// ClientId and ClientType can only be set from within this assembly; a response gets
        /// ClientId from its request through the copy constructor.
        /// </summary>
        public String ClientId { get; internal set; }
        public String ClientType { get; internal set; }

        /// <summary>
        /// Captured once per instance from local DateTime.Now in 100-nanosecond ticks; a response
        /// built from this message measures its ResponseTime against it.
        /// </summary>
        public Int64 CreatedTicks { get; } = DateTime.Now.Ticks;

        public ZalbevanMessageBase()
        { }

        /// <summary>
        /// Copies the routing fields so a reply reaches the same client, channel and id; Data and
        /// Parameters are not carried over, and CreatedTicks is stamped anew. A null source leaves
        /// every field at its default.
        /// </summary>
        public ZalbevanMessageBase(ZalbevanMessageBase that)
        {
            if (that != null)
            {
                this.MessageType = that.MessageType;
                this.ChannelName = that.ChannelName;
                this.Id = that.Id;
                this.Name = that.Name;
                this.ClientId = that.ClientId;
            }
        }

        /// <summary>
        /// Holds either a value of the wanted type or a Newtonsoft JArray or JObject, and the
        /// readers below choose their path by which one it is.
        /// </summary>
        public Object Data { get; set; }

        public String GetDataAsString()
        {
            // Only a real string is returned; a JToken or any other type yields null rather than
            // its text.
            return this.Data as String;
        }

        public String[] GetDataAsStringArray()
        {
            return this.GetDataAsArray<String>();
        }

        /// <summary>
        /// Works only when Data is a JArray, so an actual T[] or a null Data gives null; conversion
        /// errors from ToObject are not caught here.
        /// </summary>
        public T[] GetDataAsArray<T>()
        {
            return (this.Data as Newtonsoft.Json.Linq.JArray)?.ToObject<T[]>();
        }

        public Dictionary<String, String> GetDataAsStringDictionary()
        {
            // Likewise only a JObject converts, and conversion errors reach the caller.
            return (this.Data as Newtonsoft.Json.Linq.JObject)?.ToObject<Dictionary<String, String>>();
        }

        /// <summary>
        /// Tries a direct type match first, so a Data already of type T is returned as is, then
        /// converts a JObject; a null Data, a JArray or any other type fails. Conversion exceptions
        /// are caught and logged, leaving value at default and returning false.
        /// </summary>
        public Boolean TryGetDataAsObject<T>(out T value)
        {
            Boolean result;

            value = default;

            try
            {
                if (this.Data is T dataValue)
                {
                    value = dataValue;
                    result = true;
                }
                else if (this.Data is Newtonsoft.Json.Linq.JObject jobject)
                {
                    value = jobject.ToObject<T>();
                    result = true;
                }
                else
                {
                    Tracer.Warning($"Invalid data value");
                    result = false;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Invalid data value");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Throws ZalbevanException when the data can't be obtained as T.
        /// </summary>
        public T GetDataAsObject<T>()
        {
            if (!this.TryGetDataAsObject(out T value))
            {
                throw new ZalbevanException($"Required data value for type {typeof(T).Name} not found");
            }

            return value;
        }

        /// <summary>
        /// A failed conversion and a converted default value look the same to the caller.
        /// </summary>
        public T GetDataAsObjectOrDefault<T>()
        {
            if (!this.TryGetDataAsObject(out T value))
            {
                return default;
            }

            return value;
        }

        // Parameter data available to all message classes

        public Dictionary<String, String> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys are compared ignoring case with ordinal rules, so 'Count' and 'count' reach one
        /// entry. A present key returns true even when its stored value is null.
        /// </summary>
        public Boolean TryGetParameterString(String parameterName, out String value)
        {
            if (this.Parameters.ContainsKey(parameterName))
            {
                value = this.Parameters[parameterName];
                return true;
            }

            Tracer.Trace($"Parameter '{parameterName}' not found");
            value = null;
            return false;
        }

        public String GetParameterString(String parameterName, String defaultValue = null)
        {
            if (!this.TryGetParameterString(parameterName, out String value))
            {
                return defaultValue;
            }

            return value;
        }

        public String GetRequiredParameterString(String parameterName)
        {
            if (!this.TryGetParameterString(parameterName, out String value))
            {
                throw this.GetParameterException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Missing or unparsable text yields -1 and false, and only the unparsable case logs a
        /// warning. Example: '42' gives 42, while '4.2' or '3000000000' warns and gives -1.
        /// </summary>
        public Boolean TryGetParameterInt32(String parameterName, out Int32 value)
        {
            if (this.TryGetParameterString(parameterName, out String svalue))
            {
                if (Int32.TryParse(svalue, out value))
                {
                    return true;
                }

                Tracer.Warning($"Couldn't parse value '{svalue}' as Int32");
            }

            value = -1;
            return false;
        }

        /// <summary>
        /// The default -1 cannot be told apart from a stored '-1'.
        /// </summary>
        public Int32 GetParameterInt32(String parameterName, Int32 defaultValue = -1)
        {
            if (!this.TryGetParameterInt32(parameterName, out Int32 value))
            {
                return defaultValue;
            }

            return value;
        }

        public Int32 GetRequiredParameterInt32(String parameterName)
        {
            if (!this.TryGetParameterInt32(parameterName, out Int32 value))
            {
                throw this.GetParameterException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Text such as '-5' does not parse as unsigned, so it warns and gives 0.
        /// </summary>
        public Boolean TryGetParameterUInt32(String parameterName, out UInt32 value)
        {
            if (this.TryGetParameterString(parameterName, out String svalue))
            {
                if (UInt32.TryParse(svalue, out value))
                {
                    return true;
                }

                Tracer.Warning($"Couldn't parse value '{svalue}' as UInt32");
            }

            value = 0;
            return false;
        }

        public UInt32 GetParameterUInt32(String parameterName, UInt32 defaultValue = 0)
        {
            if (!this.TryGetParameterUInt32(parameterName, out UInt32 value))
            {
                return defaultValue;
            }

            return value;
        }

        public UInt32 GetRequiredParameterUInt32(String parameterName)
        {
            if (!this.TryGetParameterUInt32(parameterName, out UInt32 value))
            {
                throw this.GetParameterException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Boolean.TryParse accepts 'true' or 'false' in any case; '1' or 'yes' warns and gives
        /// false.
        /// </summary>
        public Boolean TryGetParameterBoolean(String parameterName, out Boolean value)
        {
            if (this.TryGetParameterString(parameterName, out String svalue))
            {
                if (Boolean.TryParse(svalue, out value))
                {
                    return true;
                }

                Tracer.Warning($"Couldn't parse value '{svalue}' as Boolean");
            }

            value = false;
            return false;
        }

        public Boolean GetParameterBoolean(String parameterName, Boolean defaultValue = false)
        {
            if (!this.TryGetParameterBoolean(parameterName, out Boolean value))
            {
                return defaultValue;
            }

            return value;
        }

        public Boolean GetRequiredParameterBoolean(String parameterName)
        {
            if (!this.TryGetParameterBoolean(parameterName, out Boolean value))
            {
                throw this.GetParameterException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Parsing ignores case and also accepts numeric text, so 'red' matches a member named Red
        /// and '7' succeeds even with no member of value 7.
        /// </summary>
        public Boolean TryGetParameterEnum<T>(String parameterName, out T value) where T : struct, IConvertible
        {
            if (this.TryGetParameterString(parameterName, out String svalue))
            {
                if (Enum.TryParse(svalue, true, out value))
                {
                    return true;
                }

                Tracer.Warning($"Couldn't parse value '{svalue}' as {typeof(T).Name}");
            }

            value = default;
            return false;
        }

        public T GetParameterEnum<T>(String parameterName, T defaultValue = default) where T : struct, IConvertible
        {
            if (!this.TryGetParameterEnum(parameterName, out T value))
            {
                return defaultValue;
            }

            return value;
        }

        public T GetRequiredParameterEnum<T>(String parameterName) where T : struct, IConvertible
        {
            if (!this.TryGetParameterEnum(parameterName, out T value))
            {
                throw this.GetParameterException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Any present parameter counts as success whatever SplitCsv returns for it; only a missing
        /// key fails.
        /// </summary>
        public Boolean TryGetParameterStringArray(String parameterName, out String[] value, params Char[] separators)
        {
            if (this.TryGetParameterString(parameterName, out String svalue))
            {
                value = svalue.SplitCsv(separators);
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Returns null, not an empty array, when the parameter is missing.
        /// </summary>
        public String[] GetParameterStringArray(String parameterName, params Char[] separators)
        {
            if (!this.TryGetParameterStringArray(parameterName, out String[] value, separators))
            {
                return null;
            }

            return value;
        }

        public String[] GetRequiredParameterStringArray(String parameterName, params Char[] separators)
        {
            if (!this.TryGetParameterStringArray(parameterName, out String[] value, separators))
            {
                throw this.GetParameterException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Items are split on commas only, whatever separators other callers use, and both the
        /// split and the flag conversion must succeed or value stays default.
        /// </summary>
        public Boolean TryGetParameterFlagsEnum<T>(String parameterName, out T value) where T : struct, Enum
        {
            if (this.TryGetParameterStringArray(parameterName, out String[] svalue, ',') &&
                svalue.TryConvertToFlagsEnum<T>(out value))
            {
                return true;
            }

            value = default;
            return false;
        }

        public T GetParameterFlagsEnum<T>(String parameterName, T defaultValue = default) where T : struct, Enum
        {
            if (!this.TryGetParameterFlagsEnum(parameterName, out T value))
            {
                return defaultValue;
            }

            return value;
        }

        public T GetRequiredParameterFlagsEnum<T>(String parameterName) where T : struct, Enum
        {
            if (!this.TryGetParameterFlagsEnum(parameterName, out T value))
            {
                throw this.GetParameterException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Returned rather than thrown so each GetRequired method can throw it; its message says
        /// not found even when the parameter was present but failed to parse.
        /// </summary>
        public Exception GetParameterException(String parameterName) =>
            new ZalbevanException($"Parameter '{parameterName}' not found", ZalbevanErrorCodes.ParameterNotFound);
    }
}

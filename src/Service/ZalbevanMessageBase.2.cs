/*
 * Represents one message with a type, id, channel, name, client identity, an untyped payload and a
 * case-insensitive string parameter map. The payload may be a plain .NET value or a Newtonsoft
 * JSON token, and the Data accessors turn it into typed values. Data and parameter access both
 * come in three layers: Try methods report failure as false, plain Get methods fall back to a
 * default, and GetRequired methods throw a ZalbevanException. Each typed parameter reader starts
 * from TryGetParameterString and parses its text, logging a warning when numeric, Boolean or enum
 * text is present but does not parse.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class ZalbevanMessageBase
    {
        private ZalbevanMessageType _messageType;
        private Int32                _id;
        private String               _channelName;
        private String               _name;
        private String               _clientId;
        private String               _clientType;
        private Object               _body;
        /// <summary>
        /// Read from the local clock once, when the object is built, in 100-nanosecond ticks. The
        /// copy constructor does not carry it over, so a copy gets its own creation time;
        /// ZalbevanMessageResponse measures ResponseTime from the request's value.
        /// </summary>
        private readonly Int64       _createdTicks = DateTime.Now.Ticks;

        public ZalbevanMessageType MessageType { get => this._messageType; set => this._messageType = value; }

        public Int32 Id { get => this._id; set => this._id = value; }

        public String ChannelName { get => this._channelName; set => this._channelName = value; }

        public String Name { get => this._name; set => this._name = value; }

        /// <summary>
        /// The internal setter lets only this assembly assign a client id, as the event constructor
        /// and the copy constructor do; ClientType is not copied by the copy constructor.
        /// </summary>
        public String ClientId { get => this._clientId; internal set => this._clientId = value; }
        public String ClientType { get => this._clientType; internal set => this._clientType = value; }

        public Int64 CreatedTicks => this._createdTicks;

        /// <summary>
        /// Keys compare ordinally ignoring case, so "Count" and "count" name one parameter.
        /// </summary>
        private readonly Dictionary<String, String> _parametersDictionary = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        #region Message

        public ZalbevanMessageBase() { }

        /// <summary>
        /// Copies only the header fields: Data, Parameters, ClientType and the creation time are
        /// not copied, and a null source leaves every field at its default.
        /// </summary>
        public ZalbevanMessageBase(ZalbevanMessageBase that)
        {
            if (that != null)
            {
                this.MessageType = that.MessageType;
                this.Id          = that.Id;
                this.ChannelName = that.ChannelName;
                this.Name        = that.Name;
                this.ClientId    = that.ClientId;
            }
        }

        #endregion

        #region Data

        public object Data { get => this._body; set => this._body = value; }

        /// <summary>
        /// Returns null unless Data is a CLR string; a JSON string token (JValue) also gives null.
        /// </summary>
        public String GetDataAsString()
        {
            return this.Data as String;
        }

        public String[] GetDataAsStringArray()
        {
            return this.GetDataAsArray<String>();
        }

        /// <summary>
        /// Only a JArray payload is converted; any other Data, including a T[] stored directly,
        /// yields null.
        /// </summary>
        public T[] GetDataAsArray<T>()
        {
            return (this.Data as JArray)?.ToObject<T[]>();
        }

        /// <summary>
        /// Only a JObject payload is converted; anything else yields null.
        /// </summary>
        public Dictionary<String, String> GetDataAsStringDictionary()
        {
            return (this.Data as JObject)?.ToObject<Dictionary<String, String>>();
        }

        /// <summary>
        /// Accepts Data that already is a T, or a JObject that Newtonsoft can map onto T. Other
        /// payloads, such as a JArray asked for as List&lt;Int32&gt;, log a warning and return
        /// false. Exceptions raised inside the try block are caught and logged, so conversion
        /// errors do not escape and value stays default on any failure.
        /// </summary>
        public bool TryGetDataAsObject<T>(out T value)
        {
            value = default;
            try
            {
                switch (this.Data)
                {
                    // A type pattern never matches null, so null Data falls to the default branch
                    // and fails even when T is a reference type.
                    case T _:
                        value = (T)this.Data;
                        return true;

                    case JObject jsonObject:
                        value = ((JToken)jsonObject).ToObject<T>();
                        return true;

                    default:
                        Tracer.Warning("Cannot convert to object");
                        return false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Cannot convert to object");
            }
            return false;
        }

        public T GetDataAsObject<T>()
        {
            if (this.TryGetDataAsObject<T>(out var result))
            {
                return result;
            }
            else
            {
                throw new ZalbevanException($"Cannot convert {typeof(T).Name}", ZalbevanErrorCodes.InvalidDataType, null);
            }
        }

        /// <summary>
        /// A failed conversion and a payload that converts to default(T) look the same to the
        /// caller.
        /// </summary>
        public T GetDataAsObjectOrDefault<T>()
        {
            if (this.TryGetDataAsObject<T>(out var result))
            {
                return result;
            }
            else
            {
                return default;
            }
        }

        #endregion

        #region Parameters

        public Dictionary<String, String> Parameters => this._parametersDictionary;

        /// <summary>
        /// A key present with a null value returns true and null. A null parameterName makes the
        /// dictionary lookup throw ArgumentNullException.
        /// </summary>
        public Boolean TryGetParameterString(String parameterName, out String value)
        {
            if (this.Parameters.ContainsKey(parameterName))
            {
                value = this.Parameters[parameterName];
                return true;
            }

            Tracer.Trace($"Parameter does not exist, name = {parameterName}");
            value = null;
            return false;
        }

        /// <summary>
        /// The default applies only when the key is missing; a present empty string is returned as
        /// is.
        /// </summary>
        public String GetParameterString(String parameterName, String defaultValue = null)
        {
            return this.TryGetParameterString(parameterName, out var value) ? value : defaultValue;
        }

        public String GetRequiredParameterString(String parameterName)
        {
            return this.TryGetParameterString(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Parses with Int32.TryParse in the current culture: "42" gives 42, while "4.2" or "" logs
        /// a warning and gives false with -1. Because -1 is also GetParameterInt32's default, a
        /// stored "-1" and a missing key look alike there.
        /// </summary>
        public Boolean TryGetParameterInt32(String parameterName, out Int32 value)
        {
            if (this.TryGetParameterString(parameterName, out var text))
            {
                if (Int32.TryParse(text, out value))
                {
                    return true;
                }

                Tracer.Warning($"Parameter contains a non-Int32 value: \"{text}\"");
            }
            value = -1;
            return false;
        }

        public Int32 GetParameterInt32(String parameterName, Int32 defaultValue = -1)
        {
            return this.TryGetParameterInt32(parameterName, out var value) ? value : defaultValue;
        }

        public Int32 GetRequiredParameterInt32(String parameterName)
        {
            return this.TryGetParameterInt32(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Negative text such as "-5" and values above 4294967295 fail, leaving 0.
        /// </summary>
        public Boolean TryGetParameterUInt32(String parameterName, out UInt32 value)
        {
            if (this.TryGetParameterString(parameterName, out var text))
            {
                if (UInt32.TryParse(text, out value))
                {
                    return true;
                }

                Tracer.Warning($"Parameter contains a non- positive integral value: \"{text}\"");
            }
            value = 0;
            return false;
        }

        public UInt32 GetParameterUInt32(String parameterName, UInt32 defaultValue = 0)
        {
            return this.TryGetParameterUInt32(parameterName, out var value) ? value : defaultValue;
        }

        public UInt32 GetRequiredParameterUInt32(String parameterName)
        {
            return this.TryGetParameterUInt32(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Boolean.TryParse accepts "true" or "false" in any letter case, so "1" or "yes" fails and
        /// leaves false.
        /// </summary>
        public Boolean TryGetParameterBoolean(String parameterName, out Boolean value)
        {
            if (this.TryGetParameterString(parameterName, out var text))
            {
                if (Boolean.TryParse(text, out value))
                {
                    return true;
                }

                Tracer.Warning($"Parameter contains a non-boolean value: \"{text}\"");
            }
            value = false;
            return false;
        }

        public Boolean GetParameterBoolean(String parameterName, Boolean defaultValue = false)
        {
            return this.TryGetParameterBoolean(parameterName, out var value) ? value : defaultValue;
        }

        public Boolean GetRequiredParameterBoolean(String parameterName)
        {
            return this.TryGetParameterBoolean(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Enum.TryParse ignores case and also accepts numeric text, so "99" succeeds even when no
        /// member has that value.
        /// </summary>
        public Boolean TryGetParameterEnum<T>(String parameterName, out T value)
          where T : struct, IConvertible
        {
            if (this.TryGetParameterString(parameterName, out var text))
            {
                if (Enum.TryParse(text, ignoreCase: true, out value))
                {
                    return true;
                }

                Tracer.Warning($"Cannot convert parameter to enumeration: \"{text}\"");
            }
            value = default;
            return false;
        }

        public T GetParameterEnum<T>(String parameterName, T defaultValue = default)
          where T : struct, IConvertible
        {
            return this.TryGetParameterEnum<T>(parameterName, out var value) ? value : defaultValue;
        }

        public T GetRequiredParameterEnum<T>(String parameterName)
          where T : struct, IConvertible
        {
            return this.TryGetParameterEnum<T>(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Any present parameter succeeds, even empty text; the splitting itself is left to
        /// SplitCsv with the given separators.
        /// </summary>
        public Boolean TryGetParameterStringArray(String parameterName, out String[] value, params Char[] separators)
        {
            if (this.TryGetParameterString(parameterName, out var text))
            {
                value = text.SplitCsv(separators);
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// A missing parameter yields null rather than an empty array.
        /// </summary>
        public String[] GetParameterStringArray(String parameterName, params Char[] separators)
        {
            return this.TryGetParameterStringArray(parameterName, out var value, separators) ? value : null;
        }

        public String[] GetRequiredParameterStringArray(String parameterName, params Char[] separators)
        {
            return this.TryGetParameterStringArray(parameterName, out var value, separators) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Splits on commas only, then needs TryConvertToFlagsEnum to succeed; a missing parameter
        /// or a failed conversion leaves default(T).
        /// </summary>
        public Boolean TryGetParameterFlagsEnum<T>(String parameterName, out T value)
          where T : struct, Enum
        {
            if (this.TryGetParameterStringArray(parameterName, out var array, ',') && array.TryConvertToFlagsEnum(out value))
            {
                return true;
            }

            value = default(T);
            return false;
        }

        public T GetParameterFlagsEnum<T>(String parameterName, T defaultValue = default)
          where T : struct, Enum
        {
            return this.TryGetParameterFlagsEnum<T>(parameterName, out var value) ? value : defaultValue;
        }

        public T GetRequiredParameterFlagsEnum<T>(String parameterName)
          where T : struct, Enum
        {
            return this.TryGetParameterFlagsEnum<T>(parameterName, out var value) ? value : throw this.GetParameterException(parameterName);
        }

        /// <summary>
        /// Returned rather than thrown so the GetRequired methods can use it in throw expressions;
        /// they raise this same MissingParameter error when the text is present but does not parse.
        /// </summary>
        public Exception GetParameterException(String parameterName)
        {
            return new ZalbevanException($"Parameter is not specified, name = {parameterName}", ZalbevanErrorCodes.MissingParameter, null);
        }

        #endregion
    }
}

/*
 * Turns message objects into the strings sent on the wire, choosing one of three routes: the
 * message's own Serialize method, a JSON envelope for QuateLinJsonMessage types, or a
 * colon-separated line for all other messages. ReflectionData ties each message type to the ID
 * string in its QuateLinMessageID attribute and caches that ID, the type and its instance fields
 * in one static dictionary. Both lookup directions share the cache. The JSON route uses the ID as
 * the envelope's type, and the colon route uses it as the first value. Any exception during
 * serialization is swallowed and yields an empty string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace QUATELIN
{
    public struct ReflectionData
    {
        /// <summary>
        /// Keyed by message ID and filled lazily by either GetFrom overload, so a type first found
        /// by Type is later found by ID without another assembly scan.
        /// </summary>
        private static readonly Dictionary<string, ReflectionData> _cache = new Dictionary<string, ReflectionData>();

        public string Id;
        public Type Type;
        public System.Reflection.FieldInfo[] Fields;

        public ReflectionData(string id, Type type)
        {
            Id = id;
            Type = type;
            // GetFields does not promise any order, so sorting by metadata token keeps the field
            // order stable between calls; the colon format depends on position alone.
            Fields = type.GetFields(System.Reflection.BindingFlags.Public | 
                                    System.Reflection.BindingFlags.NonPublic |
                                    System.Reflection.BindingFlags.Instance)
                .OrderBy(field => field.MetadataToken).ToArray();
        }
        public static ReflectionData GetFrom(Type messageType)
        {
            // A type without the attribute makes this line throw a NullReferenceException, which
            // Serialize turns into an empty string.
            string id = messageType.GetCustomAttribute<QuateLinMessageIDAttribute>().ID;
            if (!_cache.TryGetValue(id, out var data))
            {
                data = new ReflectionData(id, messageType);
                _cache[id] = data;
            }
            return data;
        }
        
        public static ReflectionData GetFrom(string messageID)
        {
            if (!_cache.TryGetValue(messageID, out var data))
            {
                // Scans every type in this assembly for a matching attribute ID; with no match
                // FirstOrDefault yields a default tuple whose type is null, so the ?? throws
                // MessageTypeNotFound.
                var messageType =
                    typeof(ReflectionData).Assembly.GetTypes()
                        .Select(type => (type: type, id: type.GetCustomAttribute<QuateLinMessageIDAttribute>()))
                        .Where(pair => pair.id != null && pair.id.ID == messageID)
                        .FirstOrDefault().type ?? throw new MessageTypeNotFound();
                data = new ReflectionData(messageID, messageType);
                _cache[messageID] = data;
            }
            return data;
        }
    }
    internal class QuateLinMessageIDAttribute : Attribute
    {
        public string ID;
        public QuateLinMessageIDAttribute(string id) => ID = id;
    }

    internal class MessageTypeNotFound : Exception { }

    public class MessageSerializer
    {
        
        #region PUBLIC_METHODS

        public static string Serialize(Messages.IQuateLinMessage message)
        {
            try
            {
                // Checked before any reflection, so a message that implements its own Serialize
                // never needs an ID attribute.
                if (message is Messages.IQuateLinMessageCustomSerialization msgCustom)
                    return msgCustom.Serialize();

                Type messageType = message.GetType();
                ReflectionData data = ReflectionData.GetFrom(messageType);

                return message is Messages.QuateLinJsonMessage jsonMessage 
                    ? SerializeJsonMessage(data, jsonMessage) 
                    : SerializeCsvMessage(data, message);
            }
            catch (Exception) {
                // Callers get an empty string, not an exception, on any failure, including a
                // missing attribute or a throwing custom Serialize.
                return string.Empty;
            }
        }

        #endregion


        #region PRIVATE_MEMBERS

        static string SerializeJsonMessage(ReflectionData reflectionData, Messages.QuateLinJsonMessage jsonMessage)
        {
            DefaultContractResolver contractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };

            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = contractResolver,
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };

            JsonSerializer serializer = JsonSerializer.Create(settings);
            // Timestamp carries JsonIgnore, so it stays out of data and is written once as the
            // envelope's ts instead.
            JToken data = JToken.FromObject(jsonMessage, serializer);
            
            // Messages with no properties, such as RawDataOnMessage, give a token without values,
            // so Data becomes null and NullValueHandling.Ignore drops the data key, giving for
            // example {"ts":1500,"type":"RAW_DATA_ON"}.
            var msgObj = new Messages.JsonMessageTemplate
            {
                Type = reflectionData.Id,
                Timestamp = jsonMessage.Timestamp,
                Data = data.HasValues ? data : null
            };

            // For debugging
            Debug.Log("Hello Type: " + msgObj.Type.ToString());
            Debug.Log("Hello Timestamp: " + msgObj.Timestamp.ToString());
            Debug.Log("Hello HasValues: " + (msgObj.Data != null && msgObj.Data.HasValues).ToString());
 
            return JsonConvert.SerializeObject(msgObj, settings);
        }

        const char separator = ':';
        
        static string SerializeCsvMessage(ReflectionData reflectionData, Messages.IQuateLinMessage message)
        {
            var fieldValues = reflectionData.Fields.Select(field => field.GetValue(message));
            
            // prepend Message ID
            var serialized = fieldValues.Select(Serialize).Where(s => s != null).Prepend(reflectionData.Id);
            return string.Join(separator.ToString(), serialized);
        }

        static string Serialize(object data)
        {
            if (data == null)
                return null;

            if (data is Enum enumData) // upper enum string
                return enumData.ToString().ToUpper();

            // Strings are IEnumerable of chars, so they are excluded here to keep them from being
            // split into single characters.
            if (data.GetType() != typeof(string) && data is IEnumerable enumerable) // serialize enumerables
            {
                // Elements recurse through this method; a null element returns null, which
                // string.Join writes as empty, so [1,null,2] becomes 1::2.
                var serialized = enumerable.Cast<object>().Select(obj => Serialize(obj));

                return string.Join(separator.ToString(), serialized);
            }

            // Invariant culture keeps 1.5f as 1.5 even where the current culture would write 1,5;
            // strings also return here.
            if (data is IConvertible convert)  // serialize convertibles with system invariant culture
                return convert.ToString(System.Globalization.CultureInfo.InvariantCulture);

            return data.ToString(); // default will serialize strings and numeric objects
        }

        #endregion
    }
}

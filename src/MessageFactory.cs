/*
 * Turns a received text line into a message object, choosing JSON when the trimmed text is wrapped
 * in braces or brackets and colon-separated fields otherwise. Both paths find the concrete type
 * through ReflectionData.GetFrom and create it by reflection. Any exception on either path ends as
 * a null result.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Reflection;
using static QUATELIN.Messages;

namespace QUATELIN
{
    public class MessageFactory
    {
        private const char separator = ':';

        public static IQuateLinMessage Deserialize(string data)
        {
            try
            {
                if (IsJsonMessage(data))
                    return DeserializeJsonMessage(data);

                return DeserializeCsvMessage(data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsJsonMessage(string data)
        {
            if (String.IsNullOrWhiteSpace(data))
                return false;

            data = data.Trim();

            var objBracketsCheck = data.StartsWith("{") && data.EndsWith("}");
            var arrayBracketsCheck = data.StartsWith("[") && data.EndsWith("]");

            return (objBracketsCheck || arrayBracketsCheck);
        }

        /// <summary>
        /// The first token names the type, and token i is converted to the type of field i-1, so
        /// "TAG:3:1.5" fills the first two fields with 3 and 1.5. Fewer tokens leave later fields
        /// at their defaults, more tokens than fields throw and so yield null, and a value
        /// containing a colon splits into extra tokens.
        /// </summary>
        private static IQuateLinMessage DeserializeCsvMessage(string data)
        {
            String[] sa = data.Split(separator);

            String messageTypeTag = sa[0];
            ReflectionData refData = ReflectionData.GetFrom(messageTypeTag);

            IQuateLinMessage newMessage = (IQuateLinMessage)Activator.CreateInstance(refData.Type);

            // Types that parse themselves receive the whole raw line, tag included, and skip the
            // field loop.
            if (newMessage is IQuateLinMessageCustomSerialization customMsg)
            {
                customMsg.Deserialize(data);
                return customMsg;
            }

            for (int i = 1; i < sa.Length; i++)
            {
                var field = refData.Fields[i - 1];
                var fieldValue = Deserialize(sa[i], field.FieldType);
                field.SetValue(newMessage, fieldValue);
            }

            return newMessage;
        }

        private static IQuateLinMessage DeserializeJsonMessage(string data)
        {
            try
            {
                JsonMessageTemplate messageTemplate = JsonConvert.DeserializeObject<JsonMessageTemplate>(data);
                ReflectionData refData = ReflectionData.GetFrom(messageTemplate.Type);

                // Class with attribute "Tag" without parameters
                if (messageTemplate.Data == null)
                {
                    // A tag-only message is created empty, and only the template's Timestamp is
                    // copied onto it; the type must derive from QuateLinJsonMessage or the cast
                    // throws.
                    QuateLinJsonMessage newJsonMessage = (QuateLinJsonMessage)Activator.CreateInstance(refData.Type);
                    newJsonMessage.Timestamp = messageTemplate.Timestamp;
                    return newJsonMessage;
                }

                // Class with attribute "Tag" with custom parameters moved into its parameters list
                return messageTemplate.Data.ToObject(refData.Type) as IQuateLinMessage;
            }
            catch (MessageTypeNotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Enums parse by member name or numeric text; other convertible types parse with the
        /// invariant culture, so "1.5" always uses a dot; anything else is returned as the raw
        /// string.
        /// </summary>
        private static object Deserialize(string data, Type type)
        {
            if (type.IsEnum)
                return Enum.Parse(type, data);

            if (typeof(IConvertible).IsAssignableFrom(type))
                return ((IConvertible)data).ToType(type, CultureInfo.InvariantCulture);

            return data;
        }
    }
}

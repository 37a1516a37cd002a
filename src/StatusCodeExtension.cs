/*
 * Reads the QuateLinErrorAttribute placed on a StatusCode enum member, matching the member by its
 * name; the attribute's Propagate holds the constructor's first argument.
 */
using System;

namespace QUATELIN
{
    public class QuateLinErrorAttribute : Attribute
    {
        public bool Propagate { get; private set; }
        public string Description { get; private set; }

        public QuateLinErrorAttribute(bool autoRetryOnError, string errorMessage)
        {
            Propagate = autoRetryOnError;
            Description = errorMessage;
        }
    }

    public static class StatusCodeExtension
    {
        public static QuateLinErrorAttribute ExtractErrorInformation(this StatusCode statusCode)
        {
            var type = typeof(StatusCode);
            var name = statusCode.ToString();
            // A value with no named member gives a numeric string, so GetMember returns an empty
            // array and indexing it throws.
            var array = type.GetMember(name);
            var attrs = array[0].GetCustomAttributes(typeof(QuateLinErrorAttribute), false);

            // A member without the attribute returns null.
            return attrs.Length > 0 ? (QuateLinErrorAttribute)attrs[0] : null;
        }
    }
}

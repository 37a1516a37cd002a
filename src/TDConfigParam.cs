/*
 * Lets ConfigParam enum members carry a tag string through an attribute and reads that tag back by
 * reflection.
 */
using System;
using System.Reflection;

namespace QUATELIN
{
    /// <summary>
    /// Indicates the corresponding tag in the Tactile Driver's config file
    /// </summary>
    public class TDConfigParamAttribute : Attribute
    {
        public string Tag { get; private set; }

        public TDConfigParamAttribute(string tag)
        {
            Tag = tag;
        }
    }

    public static class ConfigParamExtension
    {
        /// <summary>
        /// Returns null for a member without the attribute; a value with no named member yields an
        /// empty array, and memInfo[0] throws.
        /// </summary>
        public static string GetTag(this ConfigParam configParam)
        {
            MemberInfo[] memInfo = typeof(ConfigParam).GetMember(configParam.ToString());

            object[] attributes = memInfo[0].GetCustomAttributes(typeof(TDConfigParamAttribute), false);

            return attributes.Length > 0 ? ((TDConfigParamAttribute)attributes[0]).Tag : null;
        }
    }
}

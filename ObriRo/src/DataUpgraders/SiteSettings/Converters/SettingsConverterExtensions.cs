/*
 * Helpers that build settings-service items from a section, name and value, and that render any
 * sequence as a delimited string for logging.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    static class SettingsConverterExtensions
    {
        /// <summary>
        /// Booleans become lowercase "true" or "false". A bool argument binds to this overload
        /// rather than Create&lt;T&gt;, because C# prefers the non-generic method when both match
        /// equally.
        /// </summary>
        public static SetSettingItemModel Create(this string section, string name, bool value)
        {
            return new SetSettingItemModel
            {
                Section = section,
                Name = name,
                Value = value.ToString().ToLower()
            };
                
        }

        /// <summary>
        /// Writes the value with its ToString. A null value gives a null Value instead of throwing.
        /// </summary>
        public static SetSettingItemModel Create<T>(string section, string name, T value)
        {
            return new SetSettingItemModel
            {
                Section = section,
                Name = name,
                Value = value?.ToString()
            };
                
        }


        /// <summary>
        /// Returns an empty string for a null list and renders null elements as "null", so [a,
        /// null, b] becomes "a, null, b".
        /// </summary>
        public static string ListAsString(this IEnumerable list, string delim = ", ")
        {
            if (list == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            var first = true;
            foreach (var elem in list)
            {
                if (!first)
                {
                    sb.Append(delim);
                }
                sb.Append(elem?.ToString() ?? "null");
                first = false;
            }
            return sb.ToString();
        }        
    }
}

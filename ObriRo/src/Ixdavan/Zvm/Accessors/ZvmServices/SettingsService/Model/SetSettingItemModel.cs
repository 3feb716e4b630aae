/*
 * Carries one setting change for JSON as section, name and value keys, and renders all three as
 * text through ToString.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model
{
    public class SetSettingItemModel
    {
        [Required]
        [JsonPropertyName("section")]
        public string Section { get; set; }

        [Required]
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// Not marked Required, so validation accepts a missing or null value.
        /// </summary>
        [JsonPropertyName("value")]
        public string Value { get; set; }

        public override string ToString()
        {
            return $"{nameof(Section)}={Section}, {nameof(Name)}={Name}, {nameof(Value)}={Value}";
        }
    }
}

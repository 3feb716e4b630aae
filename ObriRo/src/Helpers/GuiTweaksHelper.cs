using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ObriRo.Helpers
{

    /// <summary>
    /// Returns the GUI tweaks whose values differ from the definitions, as JSON text. It returns an
    /// empty string when none differ.
    /// </summary>
    class GuiTweaksHelper
    {
        public static string GetNonDefaultTweaks(string tweaks, string tweaksDefinitions)
        {
            var tweaksGui = JObject.Parse(tweaks);
            var defaultTweaks = JObject.Parse(tweaksDefinitions);
            var tweaksDefDictionary = new Dictionary<string, JToken>();
            foreach (var property in defaultTweaks)
            {
                // A duplicate key in the definitions keeps the last value.
                tweaksDefDictionary[property.Key] = property.Value;
            }

            var filteredTweaks = new JObject();
            foreach (var property in tweaksGui)
            {
                // Keys absent from the definitions are dropped, not treated as non-default. Values
                // are compared deeply, so an object or array equal to its definition is default.
                if (tweaksDefDictionary.TryGetValue(property.Key, out JToken defValue) &&
                property.Value != null && !JToken.DeepEquals(property.Value, defValue))
                {
                    filteredTweaks.Add(property.Key, property.Value);
                }
            }

            if (filteredTweaks.Count == 0)
            {
                return string.Empty;
            }

            return filteredTweaks.ToString();
        }
    }
}

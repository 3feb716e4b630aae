using System;

namespace ObriRo.Utilities
{
    /// <summary>
    /// Reads single values out of the appliance's helm values file
    /// (/opt/ixdavan/zvr/k8s/helm/zvm/values.yaml) line by line, without a full YAML parser.
    /// </summary>
    public static class YamlValuesParser
    {
        private const string c_saPasswordKey = "SA_PASSWORD";

        /// <summary>
        /// The database password is the SA_PASSWORD value, written either as a mapping entry
        /// ("SA_PASSWORD: secret") or as an environment list item ("- name: SA_PASSWORD" followed
        /// by "value: secret"). Returns null when the file has neither.
        /// </summary>
        public static string GetSaPasswordFromFileText(string yaml)
        {
            string[] lines = yaml.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                (string key, string value) = ReadKeyValue(lines[i]);
                if (key == c_saPasswordKey)
                {
                    return value;
                }

                if (key == "name" && value == c_saPasswordKey)
                {
                    // The value is a sibling key of the same list item.
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        string trimmed = lines[j].Trim();
                        if (trimmed.StartsWith("-"))
                        {
                            break;
                        }

                        (string siblingKey, string siblingValue) = ReadKeyValue(lines[j]);
                        if (siblingKey == "value")
                        {
                            return siblingValue;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Splits "  - key: value  # comment" into its key and its unquoted value. A line without
        /// a key gives (null, null).
        /// </summary>
        private static (string key, string value) ReadKeyValue(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("-"))
            {
                trimmed = trimmed.Substring(1).TrimStart();
            }

            if (trimmed.StartsWith("#"))
            {
                return (null, null);
            }

            int colonIndex = trimmed.IndexOf(": ", StringComparison.Ordinal);
            if (colonIndex < 0 && trimmed.EndsWith(":"))
            {
                colonIndex = trimmed.Length - 1;
            }
            if (colonIndex <= 0)
            {
                return (null, null);
            }

            string key = Unquote(trimmed.Substring(0, colonIndex).Trim());
            string value = trimmed.Substring(colonIndex + 1).Trim();
            return (key, Unquote(value));
        }

        private static string Unquote(string value)
        {
            if (value.StartsWith("\""))
            {
                int end = value.IndexOf('"', 1);
                while (end > 0 && value[end - 1] == '\\')
                {
                    end = value.IndexOf('"', end + 1);
                }
                return end > 0 ? value.Substring(1, end - 1).Replace("\\\"", "\"").Replace("\\\\", "\\") : value;
            }

            if (value.StartsWith("'"))
            {
                int end = 1;
                while ((end = value.IndexOf('\'', end)) > 0 && end + 1 < value.Length && value[end + 1] == '\'')
                {
                    end += 2;
                }
                return end > 0 ? value.Substring(1, end - 1).Replace("''", "'") : value;
            }

            // In a plain value, a comment starts with " #".
            int commentIndex = value.IndexOf(" #", StringComparison.Ordinal);
            return commentIndex >= 0 ? value.Substring(0, commentIndex).TrimEnd() : value;
        }
    }
}

namespace ObriRo.Utilities
{
    /// <summary>
    /// Joins path parts with '/', whatever the machine the code runs on, as the appliance expects.
    /// </summary>
    public static class LinuxPath
    {
        public static string Combine(params string[] paths)
        {
            string result = string.Empty;
            foreach (string path in paths)
            {
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                if (result.Length == 0 || path.StartsWith('/'))
                {
                    result = path;
                }
                else
                {
                    result = result.TrimEnd('/') + "/" + path;
                }
            }
            return result;
        }
    }
}

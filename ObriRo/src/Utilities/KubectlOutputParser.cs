using System;
using System.Collections.Generic;

namespace ObriRo.Utilities
{
    /// <summary>
    /// Reads the output of the kubectl jsonpath query that prints each pod's name followed by
    /// ",&lt;container name&gt;" and a line break for each of its containers, so a pod's second
    /// container starts a line of its own with the comma.
    /// </summary>
    public static class KubectlOutputParser
    {
        public static List<string> GetPodNamesByContainerName(string containerName, string kubectlOutput)
        {
            var podNames = new List<string>();
            string podName = null;
            foreach (string line in kubectlOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] names = line.Split(',', StringSplitOptions.TrimEntries);
                if (names[0].Length > 0)
                {
                    podName = names[0];
                }
                if (Array.IndexOf(names, containerName, 1) > 0)
                {
                    podNames.Add(podName);
                }
            }
            return podNames;
        }
    }
}

using System;
using System.Collections.Generic;

namespace ObriRo.Utilities
{
    /// <summary>
    /// Reads the output of the kubectl jsonpath query that prints one line a pod:
    /// the pod name followed by the names of its containers, separated by commas.
    /// </summary>
    public static class KubectlOutputParser
    {
        public static List<string> GetPodNamesByContainerName(string containerName, string kubectlOutput)
        {
            var podNames = new List<string>();
            foreach (string line in kubectlOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] names = line.Split(',', StringSplitOptions.TrimEntries);
                if (Array.IndexOf(names, containerName, 1) > 0)
                {
                    podNames.Add(names[0]);
                }
            }
            return podNames;
        }
    }
}

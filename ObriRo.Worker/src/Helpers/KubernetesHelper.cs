/*
 * Runs kubectl through the microk8s binary to look up pods by container name and to read a pod's
 * IP address. Each query starts a child process, captures its output and logs it, and a nonzero
 * exit code becomes an exception. Parsing of the pod listing is handed to KubectlOutputParser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using NLog;
using ObriRo.Utilities;

namespace ObriRo.Worker.Helpers
{
    public class KubernetesHelper
    {
        private const string Microk8sPath = "/snap/bin/microk8s";

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public static bool IsKubernetesInstalled()
        {
            return File.Exists(Microk8sPath);
        }

        /// <summary>
        /// The jsonpath template prints one line per container in the form "podName,containerName",
        /// and the parser picks the pods whose lines match the container name.
        /// </summary>
        public static List<string> GetPodNamesByContainerName(string containerName)
        {
            if (RunMicrok8sCommand("kubectl get pods -o jsonpath=\"{range .items[*]}{.metadata.name}{range .spec.containers[*]}{\\\",\\\"}{.name}{\\\"\\n\\\"}{end}{end}\"", out string commandOutput) == 0)
            {
                return KubectlOutputParser.GetPodNamesByContainerName(containerName, commandOutput);
            }
            else
            {
                throw new Exception("Unable to obtain list of pods");
            }
        }

        public static string GetPodIpAddressByPodName(string podName)
        {
            // Only lowercase letters, digits, dots and hyphens may appear in the name before it is
            // placed into the command arguments. Anything else is rejected.
            if (podName != null && !Regex.IsMatch(podName, "^[a-z0-9.-]*$"))
            {
                throw new Exception("Cannot resolve ip address of pod " + podName);
            }

            // The doubled braces in the interpolated string become the Go template
            // {{.status.podIP}}, so standard output holds only the IP text.
            if (RunMicrok8sCommand($"kubectl get pod {podName} --template \"{{{{.status.podIP}}}}\"", out string commandOutput) == 0)
            {
                return commandOutput;
            }
            else
            {
                throw new Exception("Cannot resolve ip address of pod " + podName);
            }
        }

        /// <summary>
        /// Returns the exit code and passes back standard output. Standard error is logged and
        /// echoed to the console, but it is not returned.
        /// </summary>
        private static int RunMicrok8sCommand(string command, out string commandOutput)
        {
            var startInfo = new ProcessStartInfo() { FileName = Microk8sPath, Arguments = command };

            using var microk8sProcess = new Process() { StartInfo = startInfo };
            microk8sProcess.StartInfo.UseShellExecute = false;
            microk8sProcess.StartInfo.RedirectStandardOutput = true;
            microk8sProcess.StartInfo.RedirectStandardError = true;
            microk8sProcess.Start();

            // Both redirected streams are read to the end before waiting, so the output is
            // complete when the exit code is read.
            commandOutput = microk8sProcess.StandardOutput.ReadToEnd();
            string commandError = microk8sProcess.StandardError.ReadToEnd();

            microk8sProcess.WaitForExit();

            string logMessage = $"Executed microk8s command: {command}, output: {commandOutput}, exit code: {microk8sProcess.ExitCode}";
            if (!string.IsNullOrEmpty(commandError))
            {
                logMessage += $", error: {commandError}";
                Console.Error.WriteLine("microk8s: " + commandError);
            }
            s_logger.Info(logMessage);

            return microk8sProcess.ExitCode;
        }
    }
}

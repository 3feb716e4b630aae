using System;
using System.Diagnostics;
using System.IO;

namespace ObriRo.Worker.Tests
{
    /// <summary>
    /// Runs the built ObriRo.Worker beside the test binaries, so its fallback files are read from here.
    /// </summary>
    internal static class WorkerProcess
    {
        public static (ExitCode ExitCode, string Output, string Error) Run(params string[] args)
        {
            return RunWithHome(null, args);
        }

        /// <summary>
        /// Runs the Worker with another home directory, whose .NET certificate stores are then the Worker's.
        /// </summary>
        public static (ExitCode ExitCode, string Output, string Error) RunWithHome(string home, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (home != null)
            {
                startInfo.Environment["HOME"] = home;
            }
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ObriRo.Worker.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using Process process = Process.Start(startInfo);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return ((ExitCode)process.ExitCode, output, error.Result);
        }
    }
}

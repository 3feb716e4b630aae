/*
 * Plays the SSH connection on the local machine. Each command runs through /bin/sh -c with the
 * home directory as its working directory. Uploads and downloads join the remote path to that same
 * directory, and Connect and Disconnect do nothing.
 */
using System.Diagnostics;
using System.IO;
using ObriRo.Accessors;

namespace ObriRo.Tests
{
    /// <summary>
    /// Plays the appliance's SSH session on this machine: commands run in /bin/sh and files are
    /// written under a home directory of their own.
    /// </summary>
    internal sealed class LocalShellConnection : ISshConnection
    {
        private readonly string m_homeDirectory;

        public LocalShellConnection(string homeDirectory)
        {
            m_homeDirectory = homeDirectory;
        }

        public string Host => "localhost";

        public void Connect()
        {
        }

        public int RunCommand(string commandText, out string result, bool skipLoggingCommand = false, int timeoutInSeconds = 30)
        {
            // Forwards to the full overload and discards the standard-error text.
            return RunCommand(commandText, out result, out _, skipLoggingCommand, timeoutInSeconds);
        }

        public int RunCommand(string commandText, out string result, out string error, bool skipLoggingCommand = false, int timeoutInSeconds = 30)
        {
            var startInfo = new ProcessStartInfo("/bin/sh")
            {
                WorkingDirectory = m_homeDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The command goes to sh as one argument after -c, so sh rather than the process
            // launcher splits and interprets it, quotes and redirections included.
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(commandText);

            using Process process = Process.Start(startInfo);
            // Standard error is drained asynchronously while standard output is read to its end,
            // so a child that fills the error pipe cannot block while this thread waits on output.
            var errorTask = process.StandardError.ReadToEndAsync();
            result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Result is taken only after WaitForExit, when the error stream has closed.
            error = errorTask.Result;
            return process.ExitCode;
        }

        public void UploadFile(Stream fileStream, string remotePath)
        {
            using FileStream file = File.Create(Path.Combine(m_homeDirectory, remotePath));
            fileStream.CopyTo(file);
        }

        public byte[] DownloadFile(string remotePath)
        {
            return File.ReadAllBytes(Path.Combine(m_homeDirectory, remotePath));
        }

        public void Disconnect()
        {
        }
    }
}

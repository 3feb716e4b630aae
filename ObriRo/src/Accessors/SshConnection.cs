/*
 * Wraps one SSH session for running remote commands and one SCP session for file transfer, both to
 * the same host with the same credentials. Connect builds both clients from the credential subtype
 * and connects them. Every later command, upload and download first calls EstablishConnection,
 * which reconnects whichever client has dropped. Disconnect closes both sessions but keeps the
 * clients, and Dispose releases them.
 */
using System;
using System.IO;
using Renci.SshNet;
using ObriRo.Utilities;

namespace ObriRo.Accessors
{
    public class SshConnection : ISshConnection, IDisposable
    {
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        private string m_host;
        private int m_connectTimeoutInSeconds;
        /// <summary>
        /// Both clients stay null until Connect runs; while either is null, EstablishConnection and
        /// Disconnect throw InvalidOperationException.
        /// </summary>
        private SshClient m_sshClient;
        private ScpClient m_scpClient;
        private readonly SshCredentialsBase m_credentials;

        public SshConnection(string host, SshCredentialsBase credentials)
        {
            m_host = host;
            m_credentials = credentials;
            m_connectTimeoutInSeconds = Tweaks.SshConnectTimeoutInSeconds;
        }

        public void Connect()
        {
            // Credential subtypes other than these two leave both clients null, so
            // EstablishConnection below throws.
            if (m_credentials is SshPasswordCredentials passwordCredentials)
            {
                s_logger.Info($"Connecting to {m_host}, username: {passwordCredentials.UserName}");
                m_sshClient = new SshClient(m_host, passwordCredentials.UserName, passwordCredentials.Password);
                m_scpClient = new ScpClient(m_host, passwordCredentials.UserName, passwordCredentials.Password);
            }
            else if (m_credentials is SshPrivateKeyCredentials privateKeyCredentials)
            {
                s_logger.Info($"Connecting to {m_host}, username: {privateKeyCredentials.UserName}," +
                              $" pem file path: {privateKeyCredentials.PemFileLocation}");

                // Key authentication goes through an explicit ConnectionInfo; PrivateKeyFile reads
                // the PEM file here, so a missing or unreadable file throws before connecting.
                var connectionInfo = new ConnectionInfo(m_host,
                    m_credentials.UserName,
                    new PrivateKeyAuthenticationMethod(m_credentials.UserName, new PrivateKeyFile(privateKeyCredentials.PemFileLocation)));

                m_sshClient = new SshClient(connectionInfo);
                m_scpClient = new ScpClient(connectionInfo);
            }

            // A zero or negative setting keeps the library's default connect timeout on both
            // clients.
            if (m_connectTimeoutInSeconds > 0)
            {
                m_sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(m_connectTimeoutInSeconds);
                m_scpClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(m_connectTimeoutInSeconds);
            }
            EstablishConnection();
        }

        /// <summary>
        /// Connects each client only when it is not already connected, so callers can invoke it
        /// before every operation; failures are logged with the host and rethrown unchanged.
        /// </summary>
        private void EstablishConnection()
        {
            if (m_sshClient == null || m_scpClient == null)
            {
                throw new InvalidOperationException("Client is not connected");
            }

            try
            {
                if (!m_sshClient.IsConnected)
                {
                    m_sshClient.Connect();
                    s_logger.Info("Ssh client is connected");
                }

                if (!m_scpClient.IsConnected)
                {
                    m_scpClient.Connect();
                    s_logger.Info("Scp client is connected");
                }
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to connect to " + m_host);
                throw;
            }
        }

        /// <summary>
        /// Same as the overload below, with the error output discarded.
        /// </summary>
        public int RunCommand(string commandText, out string result, bool skipLoggingCommand = false,
            int commandTimeoutInSeconds = 30)
        {
            return RunCommand(commandText, out result, out string _, skipLoggingCommand, commandTimeoutInSeconds);
        }

        /// <summary>
        /// Returns the remote exit status and passes out the command's standard output and standard
        /// error.
        /// </summary>
        public int RunCommand(string commandText, out string result, out string error, bool skipLoggingCommand = false,
            int commandTimeoutInSeconds = 30)
        {
            // The connection is checked before the timeout argument, so an invalid timeout still
            // triggers a reconnect first.
            EstablishConnection();

            if (commandTimeoutInSeconds <= 0)
            {
                throw new ArgumentException($"Command timeout must be greater than 0, but it is {commandTimeoutInSeconds}");
            }

            // skipLoggingCommand masks only the command text; the command's output and error are
            // still logged below.
            var commandForLogging = skipLoggingCommand ? "***" : commandText;
            s_logger.Info($"Sending command to {m_host} over SSH, command: {commandForLogging}, " +
                          $"timeout: {commandTimeoutInSeconds} seconds");

            var command = m_sshClient.CreateCommand(commandText);
            command.CommandTimeout = TimeSpan.FromSeconds(commandTimeoutInSeconds);
            command.Execute();

            // A null exit status fails the == 0 test, so it logs at Error and is returned as -1.
            var logLevel = command.ExitStatus == 0 ? NLog.LogLevel.Info : NLog.LogLevel.Error;
            var logResult = $"SSH command exit status: {command.ExitStatus}, result: {command.Result}";
            if (!string.IsNullOrEmpty(command.Error))
            {
                logResult += $", error: {command.Error}";
            }

            s_logger.Log(logLevel, logResult);

            result = command.Result;
            error = command.Error;
            return command.ExitStatus ?? -1;
        }

        /// <summary>
        /// fileStream.Length is read after the upload for the log line, so the stream must support
        /// Length.
        /// </summary>
        public void UploadFile(Stream fileStream, string remotePath)
        {
            EstablishConnection();

            s_logger.Info("Uploading file over SSH to " + m_host + ", remote path: " + remotePath);

            m_scpClient.Upload(fileStream, remotePath);

            s_logger.Info($"Upload completed, sent {fileStream.Length} bytes");
        }

        public byte[] DownloadFile(string remotePath)
        {
            EstablishConnection();

            s_logger.Info("Downloading file using SSH from " + m_host + ", remote path: " + remotePath);

            // After Download writes, the position equals the byte count; that count is saved
            // before rewinding, so ReadStream reads exactly the downloaded bytes.
            var stream = new MemoryStream();
            m_scpClient.Download(remotePath, stream);
            var downloadedSize = (int)stream.Position;
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = StreamUtils.ReadStream(stream, downloadedSize);

            s_logger.Info($"Download completed, received {bytes.Length} bytes");
            return bytes;
        }

        /// <summary>
        /// Closes both sessions but does not dispose the clients; a later command, upload or
        /// download reconnects them through EstablishConnection.
        /// </summary>
        public void Disconnect()
        {
            if (m_sshClient == null || m_scpClient == null)
            {
                throw new InvalidOperationException("Client is not connected");
            }

            s_logger.Info("Disconnecting from " + m_host);
            m_sshClient.Disconnect();
            m_scpClient.Disconnect();
        }

        /// <summary>
        /// The null checks let this run even when Connect was never called.
        /// </summary>
        public void Dispose()
        {
            m_sshClient?.Dispose();
            m_scpClient?.Dispose();
        }

        public string Host
        {
            get
            {
                return m_host;
            }
        }
    }
}

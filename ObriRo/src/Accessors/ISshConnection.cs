/*
 * Abstracts one SSH session to Host: connect, run commands, upload and download files, then
 * disconnect. RunCommand returns an int along with the output, and one overload also returns error
 * text. Timeouts default to 30 seconds and skipLoggingCommand to false.
 */
using System.IO;

namespace ObriRo.Accessors
{
    public interface ISshConnection
    {
        string Host { get; }

        void Connect();
        int RunCommand(string commandText, out string result, bool skipLoggingCommand = false, int timeoutInSeconds = 30);

        int RunCommand(string commandText, out string result, out string error, bool skipLoggingCommand = false, int timeoutInSeconds = 30);

        void UploadFile(Stream fileStream, string remotePath);

        byte[] DownloadFile(string remotePath);

        void Disconnect();
    }
}

/*
 * Handles the vCenter connectivity command. It reads the host, user name, password and an optional
 * timeout from the arguments, runs the accessor check, and turns the result into an exit code.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using NLog;
using ObriRo.Worker.Accessors;

namespace ObriRo.Worker.Managers
{
    public class VCenterConnectivityManager
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// args[0] is not read here. Indexes 1 to 3 are required, so with fewer than four elements
        /// the method returns InvalidArguments.
        /// </summary>
        public static ExitCode TestVCenterConnectivity(string[] args)
        {
            if (args.Length < 4)
            {
                string message = $"Missing arguments";
                s_logger.Error(message);
                Console.WriteLine(message);

                return ExitCode.InvalidArguments;
            }

            string hostAddress = args[1];
            string username = args[2];
            string password = args[3];
            // The timeout defaults to 100 seconds. For example, args of "cmd h u p 30" set it to
            // 30, while a non-numeric fifth element returns InvalidArguments.
            int timeout = 100;

            if (args.Length >= 5 && !int.TryParse(args[4], out timeout))
            {
                string message = $"Invalid arguments";
                s_logger.Error(message);
                Console.WriteLine(message);

                return ExitCode.InvalidArguments;
            }

            // The password is masked in the log, while the host and user name are written as
            // given.
            s_logger.Info($"Testing VCenter connectivity using Host address: {hostAddress}, username: {username}, password: ********");
            VCenterAccessor accessor = new VCenterAccessor(hostAddress, username, password, timeout);
            bool connectivityResult = accessor.TestVCenterConnectivity(out var exception);

            // The failure details go to standard error only when the accessor supplied an
            // exception. The exit code depends on the flag alone.
            if (!connectivityResult && exception != null)
            {
                Console.Error.WriteLine($"Failed to connect to VCenter, {exception.Message}, {exception.StackTrace}");
            }

            return connectivityResult ? ExitCode.Success : ExitCode.Failure;
        }
    }
}

using System;
using System.Threading;
using NLog;

namespace ObriRo.Utilities
{
    public static class RetryUtils
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the action until it succeeds, at most attempts times, waiting delaySeconds between
        /// attempts. The exception of the last failed attempt is rethrown.
        /// </summary>
        public static void WithoutReturnValue(Action action, int attempts, int delaySeconds)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (attempt < attempts)
                {
                    s_logger.Warn(ex, $"Attempt {attempt} of {attempts} failed, retrying in {delaySeconds} seconds");
                    Thread.Sleep(TimeSpan.FromSeconds(delaySeconds));
                }
            }
        }
    }
}

/*
 * Appends timestamped lines to the upgrade log at the path AppHelper supplies. Each run starts a
 * fresh file, because the static constructor deletes any existing log. The delete and the writes
 * share one lock, and file errors are ignored so they never reach the caller.
 */
using System;
using System.IO;

namespace Upgrade
{
    internal class LogHelper
    {
        private static string _logFilePath;

        static LogHelper()
        {
            _logFilePath = AppHelper.GetUpgradeLogFullPath();
            AppHelper.MakeSureFoldersExist(_logFilePath);

            try
            {
                lock (_lockObj)
                {
                    File.SetAttributes(_logFilePath, FileAttributes.Normal);
                    File.Delete(_logFilePath);
                }
            }
            catch
            {
            }
        }

        public static void LogMsg(string message, params object[] args)
        {
            // With no arguments, args is an empty array rather than null, so the message still
            // passes through string.Format.
            if (args != null)
            {
                message = string.Format(message, args);
            }
            message = string.Format("[{0}]  {1}\r\n", DateTime.Now, message);

            try
            {
                lock (_lockObj)
                {
                    File.AppendAllText(_logFilePath, message);

                }
            }
            catch
            {

            }
        }
        private static object _lockObj = new object();
    }
}

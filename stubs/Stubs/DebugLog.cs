// Stand-in for the maker's HP.SupportFramework.Common.Utilities.DebugLog, which can't be had:
// a time-stamped debug log that is on when the HPSATest key holds the Debug switch.
using System;
using System.IO;
using Microsoft.Win32;

namespace HP.SupportFramework.Common.Utilities
{
    public static class DebugLog
    {
        #region variables
        public enum IndentType { None }

        private static readonly object logLock = new object();
        private static StreamWriter logWriter;
        private static bool isDebug;
        private static bool consoleOutput;
        #endregion variables

        /// <summary>
        /// true when the key passed to Init holds the value Debug = 1
        /// </summary>
        public static bool IsDebug
        {
            get { return isDebug; }
        }

        /// <summary>
        /// Reads the debug switch from HKLM\registryKeyPath and, when it is on, opens logFolder\logName.log
        /// </summary>
        public static void Init(string registryKeyPath, string logFolder, string logName, bool appendToLog, bool writeToConsole)
        {
            lock (logLock)
            {
                Close();
                consoleOutput = writeToConsole;
                using (RegistryKey testKey = Registry.LocalMachine.OpenSubKey(registryKeyPath))
                {
                    isDebug = testKey != null && Convert.ToString(testKey.GetValue("Debug", "0")) == "1";
                }

                if (isDebug)
                {
                    Directory.CreateDirectory(logFolder);
                    logWriter = new StreamWriter(Path.Combine(logFolder, logName + ".log"), appendToLog);
                }
            }
        }

        public static void LogDebugMessage(string message, IndentType indentType)
        {
            LogDebugMessage(message);
        }

        public static void LogDebugMessage(string message)
        {
            lock (logLock)
            {
                if (!isDebug || logWriter == null) return;

                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
                logWriter.WriteLine(line);
                if (consoleOutput) Console.WriteLine(line);
            }
        }

        /// <summary>
        /// Writes out what is buffered; closeLog also closes the log file
        /// </summary>
        public static void Flush(bool closeLog)
        {
            lock (logLock)
            {
                if (logWriter == null) return;

                logWriter.Flush();
                if (closeLog) Close();
            }
        }

        private static void Close()
        {
            if (logWriter != null)
            {
                logWriter.Dispose();
                logWriter = null;
            }
        }
    }
}

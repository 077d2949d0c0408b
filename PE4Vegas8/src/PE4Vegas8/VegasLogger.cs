using NLog;
using NLog.Config;
using NLog.Targets;

using System;
using System.Reflection;
using PE4;
#if VEGAS14
using ScriptPortal.Vegas;
#else
using Sony.Vegas;
#endif

/// <summary>
/// Module for synchronizing clips, except there is no GUI
/// so it just syncs whatever is selected on the clip edit tracks.
/// The PluralEyes 4 GUI is used only if the clips cannot be
/// synced automatically.
/// 
/// All Vegas-related code is from the original PluralEyes 3 Workspace script
/// </summary>
#if VEGAS14
namespace PE4Vegas14
#else
namespace PE4Vegas8
#endif
{
    /// <summary>
    /// Used by PE4 to log all messages that occur within the plugin itself
    /// </summary>
    class VegasLogger
    {
        /// <summary>
        /// Serializes messages to disk
        /// </summary>
        private static NLog.Logger defaultLogger;

        /// <summary>
        /// Not called; the log path comes through Init.
        /// </summary>
        private static string GetLogFilePath()
        {
            return "";
        }
        
        /// <summary>
        /// Configures the logger and makes it log to the file
        /// specified by the loggerPath argument
        /// </summary>
        /// <param name="loggerPath">path to log to</param>
        public static void Init(string loggerPath)
        {
            // Fixed false, so the file rule records Debug and above, never Trace.
            var debug = false;

            LoggingConfiguration nlogConfig = new LoggingConfiguration();
            var consoleTarget = new ColoredConsoleTarget();
            // The console target is for debugging only; inside the host its output normally goes
            // unseen.
            nlogConfig.AddTarget("console", consoleTarget);
            
            var fileTarget = new NLog.Targets.FileTarget();
            nlogConfig.AddTarget("file", fileTarget);

            consoleTarget.Layout =
                "${date:format=hh\\:mm\\:ss} ${logger} ${message} ${exception:format=ToString}";
            // Each run writes to the numbered path chosen by CreateLogPath.
            fileTarget.FileName = loggerPath;
            // No timestamp in the file layout because callers add their own.
            fileTarget.Layout =
                "${message} ${exception:format=ToString}";

            // First the console logger, which is only for debugging
            var rule1 = new LoggingRule("*", LogLevel.Debug, consoleTarget);
            nlogConfig.LoggingRules.Add(rule1);

            // now the file logger for the user report log
            var rule2a = new LoggingRule("*",
                debug ? LogLevel.Trace : LogLevel.Debug, fileTarget);
            nlogConfig.LoggingRules.Add(rule2a);

            // Replaces any earlier NLog configuration in this process, so a later run's Init
            // redirects logging to its new file.
            LogManager.Configuration = nlogConfig;
        } // Init()

        /// <summary>
        /// Get the default logger, which has the name of the assembly as it's 
        /// log tag. If accessed while default was not initialized the logger is
        /// looked up.
        /// </summary>
        /// <returns>
        /// Default logger
        /// </returns>
        private static NLog.Logger GetDefaultLogger()
        {
            if (defaultLogger == null)
            {
                // The logger is named after the full assembly name, and both rules match every
                // logger name.
                defaultLogger = 
                        LogManager.GetLogger(
                        Assembly.GetExecutingAssembly().FullName);
            }
            return defaultLogger;
        }

        /// <summary>
        /// Log a message at info level using default logger
        /// </summary>
        /// <param name="message">The message to log</param>
        public static void Info(string message)
        {
            GetDefaultLogger().Info(message);
        }
        /// <summary>
        /// Log a message at error level using default logger
        /// </summary>
        /// <param name="message">The message to log</param>
        public static void Error(string message)
        {
            GetDefaultLogger().Error(message);
        }

        /// <summary>
        /// Log a message at warn level using default logger
        /// </summary>
        /// <param name="message">The message to log</param>
        public static void Warn(string message)
        {
            GetDefaultLogger().Warn(message);
        } // Warn()

        /// <summary>
        /// Log a message at trace level using default logger
        /// </summary>
        /// <param name="message">The message to log</param>
        public static void Trace(string message)
        {
            var logger = GetDefaultLogger();
            // GetDefaultLogger always returns a logger, so this check never skips the call.
            if (logger != null)
            {
                logger.Trace(message);
            }
        }

        /// <summary>
        /// Log a TRACE entry with the supplied message and the message of the 
        /// supplied exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        public static void TraceException(string message, Exception ex)
        {
            var logger = GetDefaultLogger();
            if (logger != null)
            {
                logger.TraceException(message, ex);
            }
        }
    }
}

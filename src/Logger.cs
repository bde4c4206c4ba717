using System;
using log4net;

namespace IntegrationAPI
{
    /// <summary>
    /// Writes the library's log through log4net (set up by the caller or by Common's log4net config file).
    /// </summary>
    public static class Logger
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

        public static void LogInfo(string message)
        {
            log.Info(message);
        }

        public static void LogError(string message, Exception e = null)
        {
            log.Error(message, e);
        }
    } //class Logger

    /// <summary>
    /// Logs an exception caught within the library, then throws it on to the caller.
    /// </summary>
    public static class GlobalExceptionHandler
    {
        public static void HandleException(Exception e)
        {
            Logger.LogError("Exception: " + e.Message, e);
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }
    } //class GlobalExceptionHandler

    public static class CustomContract
    {
        /// <summary>
        /// Throws a TException with the given message when the condition is false.
        /// </summary>
        public static void Requires<TException>(bool condition, string message) where TException : Exception
        {
            if (!condition)
            {
                throw (TException)Activator.CreateInstance(typeof(TException), message);
            }
        }
    } //class CustomContract
} //namespace

/*
 * Keeps one shared Logger that passes each message to every handler added to it; no handler is
 * ever removed. Handlers run on the thread that logs.
 */
using System.Collections.Generic;

namespace ResultProcessingToolData
{
    public enum LoggingLevel
    {
        Information,
        Warning,
        Error,
        Critical
    }

    public interface ILogHandler
    {
        void Log(LoggingLevel level, string message);
    }

    /// <summary>
    /// Passes each logged message to the registered handlers.
    /// </summary>
    public class Logger
    {
        private static readonly Logger Instance = new Logger();
        private readonly List<ILogHandler> mHandlers = new List<ILogHandler>();

        public static Logger GetInstance()
        {
            return Instance;
        }

        public void AddLogHandler(ILogHandler handler)
        {
            lock (mHandlers)
            {
                mHandlers.Add(handler);
            }
        }

        public void Log(LoggingLevel level, string message)
        {
            ILogHandler[] handlers;
            lock (mHandlers)
            {
                // The handlers are copied under the lock and called outside it, so a handler added
                // by another thread, or by a handler while it runs, doesn't break the loop.
                handlers = mHandlers.ToArray();
            }
            foreach (ILogHandler handler in handlers)
            {
                handler.Log(level, message);
            }
        }
    }

    public static class OfflineProcessingConstants
    {
        public const string ERR_MOVE_FILES_TO_INBOX = "ERR_MOVE_FILES_TO_INBOX";
        public const string ERR_MOVE_FILES_TO_OUTBOX = "ERR_MOVE_FILES_TO_OUTBOX";
        public const string PROFILES_CONTROL_BROWSE = "PROFILES_CONTROL_BROWSE";
    }
}

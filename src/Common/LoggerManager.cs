/*
 * Implements ILoggerManager over an injected ILogger<LoggerManager>. Each plain method passes its
 * text as the one {Message} argument. Each *Format method builds the text with Format and then
 * calls the plain method of the same level.
 */
using Microsoft.Extensions.Logging;
using recapweb.Interfaces;

namespace recapweb.Common
{
    /// <summary>
    /// ILoggerManager over the host's Microsoft.Extensions.Logging pipeline. As with log4net's
    /// *Format methods, a pattern that does not match its arguments is logged as is and never
    /// throws into the caller.
    /// </summary>
    public class LoggerManager : ILoggerManager
    {
        private readonly ILogger<LoggerManager> logger;

        public LoggerManager(ILogger<LoggerManager> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// string.Format throws FormatException on a malformed pattern or on an index past args.
        /// The fallback appends the arguments instead, so Format("{1}", new object[] { 5 }) gives
        /// "{1} [5]".
        /// </summary>
        private static string Format(string format, object[] args)
        {
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " [" + string.Join(", ", args) + "]";
            }
        }

        /// <summary>
        /// The text goes in as an argument, not as the template, so braces inside it are not read
        /// as template holes.
        /// </summary>
        public void Debug(string message) => logger.LogDebug("{Message}", message);
        public void DebugFormat(string format, params object[] args) => Debug(Format(format, args));
        public void Info(string message) => logger.LogInformation("{Message}", message);
        public void InfoFormat(string format, params object[] args) => Info(Format(format, args));
        public void Warn(string message) => logger.LogWarning("{Message}", message);
        public void WarnFormat(string format, params object[] args) => Warn(Format(format, args));
        public void Error(string message) => logger.LogError("{Message}", message);
        /// <summary>
        /// Only this overload hands an exception to the logger, so its stack trace is kept. The
        /// *Format methods log the message alone.
        /// </summary>
        public void Error(Exception ex, string message) => logger.LogError(ex, "{Message}", message);
        public void ErrorFormat(string format, params object[] args) => Error(Format(format, args));
    }
}

namespace recapweb.Interfaces
{
    /// <summary>
    /// Application log; the *Format methods take a string.Format pattern and its arguments.
    /// </summary>
    public interface ILoggerManager
    {
        void Debug(string message);
        void DebugFormat(string format, params object[] args);
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(Exception ex, string message);
        void ErrorFormat(string format, params object[] args);
    }
}

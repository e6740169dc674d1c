namespace TelnoVex.R1Engine.PRM.Application
{
    /// <summary>
    /// Logging sink for validators, with separate information and error channels.
    /// </summary>
    public interface ILoggerValidator
    {
        /// <summary>
        /// Logs an information
        /// </summary>
        /// <param name="message"></param>
        void Log(string message);

        /// <summary>
        /// Logs an error
        /// </summary>
        /// <param name="message"></param>
        void Error(string message);
    }
}

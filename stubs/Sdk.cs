// Stand-in for the TechHub SDK: item ids and the log. DtpLog writes to standard error.
namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>Identifies an item of a datatype</summary>
    /// <param name="Value">The id's value</param>
    public record ItemId(string Value)
    {
        /// <summary>Gets the agent's id for all items</summary>
        public static ItemId All { get; } = new("*");

        /// <summary>Gets a value indicating whether this is the id for all items</summary>
        public bool IsAll => this == All;

        /// <inheritdoc />
        public override string ToString() => Value;
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>A plug-in's log</summary>
    public interface IDtpLog
    {
        /// <summary>Logs an error</summary>
        /// <param name="message">The message</param>
        /// <returns>This log</returns>
        IDtpLog Error(string message);

        /// <summary>Logs a debug message</summary>
        /// <param name="message">The message</param>
        /// <returns>This log</returns>
        IDtpLog Debug(string message);

        /// <summary>Logs a debug message with an exception</summary>
        /// <param name="exception">The exception</param>
        /// <param name="message">The message</param>
        /// <returns>This log</returns>
        IDtpLog Debug(Exception exception, string message);
    }

    /// <summary>Stand-in log: writes to standard error</summary>
    /// <param name="logId">The log's id</param>
    public class DtpLog(string logId) : IDtpLog
    {
        /// <inheritdoc />
        public IDtpLog Error(string message) => Write("ERROR", message);

        /// <inheritdoc />
        public IDtpLog Debug(string message) => Write("DEBUG", message);

        /// <inheritdoc />
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception.Message}");

        private DtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{logId}] {level} {message}");
            return this;
        }
    }
}

using Dynamo.Logging;

namespace DynamoPlayer
{
    /// <summary>
    /// Defines a configuration used in <c>DynamoPlayerLogger</c> initialization.
    /// </summary>
    public class DynamoPlayerLoggerConfiguration
    {
        /// <summary>
        /// If set, it will be used by Dynamo as the log level.
        /// </summary>
        public Dynamo.Logging.LogLevel? DynamoLogLevel { get; set; } = null;

        /// <summary>
        /// This is the maximum log level supported by logger messages. Log messages with a higher level than this will not be logged.
        /// </summary>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// Makes a copy of <c>DynamoPlayerLoggerConfiguration</c> object.
        /// </summary>
        public DynamoPlayerLoggerConfiguration Copy()
        {
            // Both properties are value types, so the copy shares no state with the original;
            // changing one afterwards never affects the other.
            return new DynamoPlayerLoggerConfiguration()
            {
                DynamoLogLevel = this.DynamoLogLevel,
                LogLevel = this.LogLevel
            };
        }
    }
}

/*
 * Writes log lines to the console as "Prefix:Level:message", dropping messages below the
 * configured level, and can also forward them to the Dynamo model's logger. Every instance shares
 * one static PlayerHost and the Default logger, both set by Initialize. The generic subclass uses
 * the category type's name as its prefix.
 */
namespace DynamoPlayer
{
    public class DynamoPlayerLogger : IDynamoPlayerLogger
    {
        public static DynamoPlayerLogger Default { get; private set; }

        protected static PlayerHostDynamo PlayerHost { get; set; }

        protected DynamoPlayerLoggerConfiguration Configuration { get; set; }

        /// <summary>
        /// Loggers created without a configuration get a copy of this one, so changes to their
        /// settings do not reach it.
        /// </summary>
        public static DynamoPlayerLoggerConfiguration DefaultConfiguration { get; } = new DynamoPlayerLoggerConfiguration();

        protected string Prefix { get; set; }

        /// <summary>
        /// The prefix is written ahead of each message, e.g. "DynamoModelWorkflows:Error:text".
        /// </summary>
        public DynamoPlayerLogger(string prefix, DynamoPlayerLoggerConfiguration loggerConfiguration = null) : this(loggerConfiguration)
        {
            Prefix = prefix;
        }

        protected DynamoPlayerLogger(DynamoPlayerLoggerConfiguration loggerConfiguration = null)
        {
            // A configuration passed in is used as is, not copied.
            Configuration = loggerConfiguration ?? DefaultConfiguration.Copy();
        }

        public static void Initialize(PlayerHostDynamo playerHost)
        {
            // PlayerHost is static, so this host is shared by every logger, including those made
            // before this call.
            PlayerHost = playerHost;
            // Resolves to the protected constructor, so Default has no prefix and uses the
            // DefaultConfiguration instance itself, not a copy.
            Default = new DynamoPlayerLogger(DefaultConfiguration);
        }

        public void LogDebug(string message)
        {
            Log(LogLevel.Debug, null, message);
        }

        public void LogError(string message)
        {
            Log(LogLevel.Error, null, message);
        }

        public void LogError(System.Exception exception, string message)
        {
            Log(LogLevel.Error, exception, message);
        }

        public void LogInformation(string message)
        {
            Log(LogLevel.Information, null, message);
        }

        public void LogWarning(string message)
        {
            Log(LogLevel.Warning, null, message);
        }

        protected virtual void Log(LogLevel logLevel, System.Exception exception, string message)
        {
            // Levels below the configured one are dropped. Example: with Warning configured,
            // LogInformation writes nothing, while LogError passes.
            if (Configuration.LogLevel <= logLevel)
            {
                if (Configuration.DynamoLogLevel.HasValue)
                {
                    // When DynamoLogLevel is set, the bare message without prefix or level is also
                    // sent to the Dynamo model's logger at that level.
                    PlayerHost.DynamoModel?.Logger.Log(message, Configuration.DynamoLogLevel.Value);
                }

                var resultMessage = new System.Text.StringBuilder();

                if (!string.IsNullOrEmpty(Prefix))
                {
                    resultMessage.Append(Prefix);
                    resultMessage.Append(':');
                }

                resultMessage.Append($"{System.Enum.GetName(typeof(LogLevel), logLevel)}:{message}");

                if (exception != null)
                {
                    if (Configuration.DynamoLogLevel.HasValue)
                    {
                        PlayerHost.DynamoModel?.Logger.Log(exception.Message, Configuration.DynamoLogLevel.Value);
                    }

                    // The exception type, message and stack trace go to the console only when the
                    // configured level is Debug or lower.
                    if (Configuration.LogLevel <= LogLevel.Debug)
                    {
                        resultMessage.Append($"\n{exception.GetType()}\n{exception.Message}\n{exception.StackTrace}");
                    }
                }

                System.Console.WriteLine(resultMessage.ToString());
            }
        }
    }

    public class DynamoPlayerLogger<TCategoryName> : DynamoPlayerLogger, IDynamoPlayerLogger<TCategoryName>
    {
        /// <summary>
        /// The prefix is the category type's short name, e.g. DynamoModelWorkflows for
        /// DynamoPlayerLogger&lt;DynamoModelWorkflows&gt;.
        /// </summary>
        public DynamoPlayerLogger(DynamoPlayerLoggerConfiguration loggerConfiguration = null) :
            base(typeof(TCategoryName).Name, loggerConfiguration)
        {
        }
    }
}

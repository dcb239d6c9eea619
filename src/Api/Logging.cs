using System;

namespace DynamoPlayer
{
    public interface IDynamoPlayerLogger
    {
        void LogDebug(string message);
        void LogInformation(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogError(Exception exception, string message);
    }

    public interface IDynamoPlayerLogger<TCategoryName> : IDynamoPlayerLogger
    {
    }

    /// <summary>
    /// Ordered by severity: a logger writes messages at or above its configured level.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }
}

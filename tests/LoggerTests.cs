/*
 * Checks the level filter of a logger named Test that is set to Warning: Information is dropped,
 * while Warning and Error each reach the console as one category:level:message line. Console.Out
 * is swapped for a StringWriter and restored in finally.
 */
using System;
using System.IO;
using Xunit;

namespace DynamoPlayer.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesAtOrAboveItsLevelAndDropsBelow()
        {
            var logger = new DynamoPlayerLogger("Test", new DynamoPlayerLoggerConfiguration { LogLevel = LogLevel.Warning });
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                logger.LogInformation("dropped");
                logger.LogWarning("kept");
                logger.LogError("also kept");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal($"Test:Warning:kept{Environment.NewLine}Test:Error:also kept{Environment.NewLine}", output.ToString());
        }
    }
}

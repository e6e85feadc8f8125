/*
 * Checks that Log.WriteErrorLog appends a line made of a parseable local timestamp, a space and
 * the message to a file in the application base directory.
 */
using System;
using System.IO;
using System.Linq;
using BSUtility;
using Xunit;

namespace BSUtility.Tests
{
    public class LogTests
    {
        [Fact]
        public void WriteErrorLogAppendsATimeStampedLineBesideTheExe()
        {
            // The Guid makes the message unique, so the last line can be tied to this call.
            string message = "dll move done " + Guid.NewGuid().ToString("N");

            Log.WriteErrorLog(message);

            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'), Path.GetDirectoryName(Log.LogPath));
            string line = File.ReadAllLines(Log.LogPath).Last();
            Assert.EndsWith(" " + message, line);
            // Removing the message and its leading space leaves the timestamp, which must parse
            // and fall within a minute of now.
            Assert.True(DateTime.TryParse(line.Substring(0, line.Length - message.Length - 1), out DateTime stamp));
            Assert.True((DateTime.Now - stamp).Duration() < TimeSpan.FromMinutes(1));
        }
    }
}

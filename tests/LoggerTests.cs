/*
 * Checks that Logger writes each message into mneo_serverupdate.log beside its assembly, as a line
 * made of a parseable date-time, a colon and the text. It also checks that a log grown past 500 KB
 * is moved whole to mneo_serverupdate.bak before the next line starts a fresh log.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MoviNeoServerUpdater.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WriteLine_AppendsTimestampedLine_AndStartsNewFileAbove500Kb()
        {
            string dir = Path.GetDirectoryName(typeof(Logger).Assembly.Location);
            string log = Path.Combine(dir, "mneo_serverupdate.log");
            string bak = Path.Combine(dir, "mneo_serverupdate.bak");
            // Both files are removed first so the log holds only this test's lines, and again in
            // finally so one run cannot leave files behind for the next.
            File.Delete(log);
            File.Delete(bak);
            try
            {
                var logger = new Logger();
                logger.writeLine("erste Zeile");
                string line = File.ReadAllLines(log).Single();
                Assert.EndsWith(": erste Zeile", line);
                Assert.True(DateTime.TryParse(line.Substring(0, line.Length - ": erste Zeile".Length), out _));

                // 500 * 1024 + 1 = 512001 bytes, one byte over the limit, so the next write must
                // roll over; the .bak length check shows the old file was kept as it was.
                File.WriteAllText(log, new string('x', 500 * 1024 + 1));
                logger.writeLine("neue Zeile");
                Assert.Equal(500 * 1024 + 1, new FileInfo(bak).Length);
                Assert.EndsWith(": neue Zeile", File.ReadAllLines(log).Single());
            }
            finally
            {
                File.Delete(log);
                File.Delete(bak);
            }
        }
    }
}

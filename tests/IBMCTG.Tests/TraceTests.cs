/*
 * Tests the client's tracing through System.Diagnostics.Trace listeners. Capture adds a listener
 * writing to a string, sets the static trace level, runs the action, and then restores the level
 * and removes the listener in finally. The level-4 test checks entry and exit lines, message ids
 * and data dumps, and that passwords are masked in the dumps, also when the dump starts at a later
 * offset. The level-1 test checks that only the thrown exception is traced. The last test points
 * the current directory at a fresh folder, so that TraceSwitch reads the appsettings.json written
 * there and adds a file listener.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using IBM.CTG;
using Xunit;
using CtgTrace = IBM.CTG.Trace;
using CtgTraceLevel = IBM.CTG.TraceLevel;
using Listeners = System.Diagnostics.Trace;

namespace IBMCTG.Tests
{
    public class TraceTests
    {
        /// <summary>Runs the action at the trace level and returns what the listeners got.</summary>
        private static string Capture(CtgTraceLevel level, Action action)
        {
            var writer = new StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(writer);
            Listeners.Listeners.Add(listener);
            // The level is static, so it is saved here and put back even if the action throws.
            CtgTraceLevel before = CtgTrace.TraceLevel;
            try
            {
                CtgTrace.TraceLevel = level;
                action();
            }
            finally
            {
                CtgTrace.TraceLevel = before;
                Listeners.Listeners.Remove(listener);
            }
            // Read after the listener is removed, so nothing more is written to it.
            return writer.ToString();
        }

        [Fact]
        public void Level4TracesEntriesExitsLinesAndAMaskedDumpOfEachFlow()
        {
            using var standIn = new StandIn();
            string trace = Capture(CtgTraceLevel.CtgTrcLevel4, () =>
            {
                var connection = new GatewayConnection("localhost", standIn.Gateway.Port);
                var request = new EciRequest { Program = "ECHO", UserId = "ALICE", Password = "SECRET1" };
                request.SetCommareaData(Encoding.ASCII.GetBytes("traced"));
                connection.Flow(request);
                connection.Close();
            });

            Assert.Contains("-> [Flow]", trace);
            Assert.Contains("<- [Flow]", trace);
            Assert.Contains(": Message Id=", trace);
            Assert.Contains("# Dump : ", trace);
            Assert.Contains(": Request data", trace);

            // The hex columns of the dumps, two characters a byte.
            var hex = new StringBuilder();
            // Each dump line starts with "# ", a five-digit offset and ": ", and the next 36
            // characters are taken as its hex column.
            foreach (Match line in Regex.Matches(trace, @"^# \d{5}: (.{36})", RegexOptions.Multiline))
                hex.Append(line.Groups[1].Value.Replace(" ", ""));
            // Masked bytes show as '*' in the hex column, so 32 stars mean at least 16 masked
            // bytes.
            Assert.Contains(new string('*', 32), hex.ToString());
            // The user id is not masked: "ALICE" must appear as 414C494345.
            Assert.Contains(Convert.ToHexString(Encoding.ASCII.GetBytes("ALICE")), hex.ToString());
            Assert.DoesNotContain(Convert.ToHexString(Encoding.ASCII.GetBytes("SECRET")), hex.ToString());
            // The password must appear neither as hex nor as plain text anywhere in the trace.
            Assert.DoesNotContain("SECRET", trace);

            // A dump that starts past the end of the current password still masks the new one.
            long offset = CtgTrace.DataDumpOffset;
            try
            {
                CtgTrace.DataDumpOffset = 70;
                trace = Capture(CtgTraceLevel.CtgTrcLevel4, () =>
                    standIn.Connect().Flow(new EsiChangeRequest("ALICE", "SECRET1", "NEWPASS1", "SYSA")));
            }
            finally
            {
                // DataDumpOffset is static as well, so it is restored before any assertion can
                // fail.
                CtgTrace.DataDumpOffset = offset;
            }
            // The dump header reports the offset in use, which proves the second capture really
            // started at 70.
            Assert.Contains("bytes, offset 70 : Request data", trace);
            Assert.DoesNotContain("NEWPASS", trace);
        }

        [Fact]
        public void Level1TracesExceptionsOnly()
        {
            using var standIn = new StandIn();
            string trace = Capture(CtgTraceLevel.CtgTrcLevel1, () =>
            {
                var connection = new GatewayConnection("localhost", standIn.Gateway.Port);
                connection.ListSystems();
                connection.Close();
                // Flow after Close throws, and at level 1 that throw is the only thing traced.
                Assert.Throws<ObjectDisposedException>(() => connection.Flow(new EciRequest()));
            });

            Assert.Contains("* Throwing System.ObjectDisposedException", trace);
            Assert.DoesNotContain("-> [", trace);
            Assert.DoesNotContain(": Message Id=", trace);
            Assert.DoesNotContain("# Dump", trace);
        }

        [Fact]
        public void TheLoggingSettingsOpenTheTraceFile()
        {
            // A fresh directory ensures that only the settings file written below is found, since
            // the current directory is process-wide.
            string dir = Path.Combine(Path.GetTempPath(), "ctgtrace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cwd = Directory.GetCurrentDirectory();
            // The baseline lets the test tell whether TraceSwitch added a file listener.
            int listeners = Listeners.Listeners.Count;
            try
            {
                Directory.SetCurrentDirectory(dir);
                // With no settings file, tracing stays off.
                Assert.Equal(CtgTraceLevel.CtgTrcDisabled, new IBM.CTG.TraceSwitch("CtgTrace", "test").TraceLevel);
                // With no settings file, no listener was added either.
                Assert.Equal(listeners, Listeners.Listeners.Count);

                // The level is given as the string "3", which must map to CtgTrcLevel3.
                File.WriteAllText("appsettings.json", "{ \"Logging\": { \"TraceLevel\": \"3\", \"FileName\": \"client.trc\" } }");
                var settings = new IBM.CTG.TraceSwitch("CtgTrace", "test");

                Assert.Equal(CtgTraceLevel.CtgTrcLevel3, settings.TraceLevel);
                Assert.Equal(listeners + 1, Listeners.Listeners.Count);
                Listeners.WriteLine("written to the trace file");
                Listeners.Flush();
                // The file name gets "_" and the process id appended, so process 4242 would write
                // client.trc_4242.
                Assert.Contains("written to the trace file", File.ReadAllText(Path.Combine(dir, "client.trc_" + Environment.ProcessId)));
            }
            finally
            {
                // The directory is changed back first, so the temporary folder is no longer
                // current when it is deleted.
                Directory.SetCurrentDirectory(cwd);
                // Removes every listener added past the baseline, newest first, and disposes each
                // so that any file it holds is released before Directory.Delete.
                while (Listeners.Listeners.Count > listeners)
                {
                    var added = Listeners.Listeners[Listeners.Listeners.Count - 1];
                    Listeners.Listeners.Remove(added);
                    added.Dispose();
                }
                Directory.Delete(dir, true);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuatelinMiddleware.Tests
{
    public class HostTests
    {
        [Fact]
        public void TheHostRunsTheMiddlewareBetweenItsClientAndTwoBracelets()
        {
            // A unique temp name keeps concurrent runs from sharing the file.
            string settings = Path.Combine(Path.GetTempPath(), "touchdivers-" + Guid.NewGuid() + ".json");
            File.WriteAllText(settings, "[{'HandSide':'RIGHT','Firmware':'2.1','ImuSampleRate':100,'Battery':80,'ToF':[40,120,200]},"
                + "{'HandSide':'LEFT','Firmware':'2.1','ImuSampleRate':100,'Battery':5,'ToF':[200,60,10]}]");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MiddlewareHost.dll"));
            start.ArgumentList.Add(settings);
            StringBuilder output = new StringBuilder();
            StringBuilder errors = new StringBuilder();
            // Lines arrive on other threads, so both appending and reading lock the same builder.
            Func<StringBuilder, string> text = lines => { lock (lines) return lines.ToString(); };

            using (Process host = Process.Start(start))
            {
                host.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
                host.ErrorDataReceived += (sender, line) => { lock (errors) errors.AppendLine(line.Data); };
                host.BeginOutputReadLine();
                host.BeginErrorReadLine();
                // Allows up to 20 s for the host to start and for the LEFT bracelet's handshake to
                // reach running on.
                Assert.True(SpinWait.SpinUntil(() => text(errors).Contains("TouchDIVER LEFT: running on"), 20000), text(errors));

                // Two messages on one line, then a force message for the right hand on the next
                // line.
                host.StandardInput.WriteLine("{\"type\":\"MW_GET_STATUS\"}~StartCalibration~");
                host.StandardInput.WriteLine("force:0.5:0.8:0:RIGHT~");
                Assert.True(SpinWait.SpinUntil(() => text(output).Contains("Tracking:TrackType1:215:135:0:55:55:195:0:245~")
                    && text(errors).Contains("TouchDIVER RIGHT: actuation BC  E1  00"), 10000), text(output));
                host.StandardInput.WriteLine("RAW_DATA_ON~");
                // Closing standard input ends the host's read loop. The host then takes its last
                // pass, disconnects both bracelets and exits with 0.
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(10000));
                Assert.Equal(0, host.ExitCode);
            }
            File.Delete(settings);

            // Each MW_STATUS line is trimmed of whitespace and its '~' before its data is parsed.
            JToken[] statuses = text(output).Split('\n').Where(line => line.Contains("\"type\":\"MW_STATUS\"")).Select(line => JObject.Parse(line.Trim().TrimEnd('~'))["data"]).ToArray();
            Assert.Contains(statuses, status => (string)status["status"] == "RUNNING" && (int)status["statusCode"] == 103
                && status["connectedDevices"].Select(device => (string)device["handSide"]).SequenceEqual(new[] { "RIGHT", "LEFT" }));
            // The disconnections at exit leave IDLE as the last status.
            Assert.Equal("IDLE", (string)statuses.Last()["status"]);
            // the answers to the last line still reach the client, and only the low-battery bracelet was refused
            Assert.Contains("\"type\":\"RAW_DATA\"", text(output));
            Assert.DoesNotContain("TouchDIVER RIGHT: running off", text(errors));
        }
    }
}

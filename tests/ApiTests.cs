/*
 * Tests rdrjob's per-job REST API while job 7 is actually running, polling it through Rig until
 * the expected state shows. Timing is controlled from outside: freezing rdrd with SIGSTOP blocks
 * rdrjob while it waits for its data, so status and pause requests arrive before any step runs. A
 * post script that sleeps keeps the job inside PostScript long enough to cancel it. Results are
 * then read from the monitor route, the session file and the sessions rdrd printed.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using zenmerio.rdr.domain.models;
using static rdrjob.Tests.Session;

namespace rdrjob.Tests
{
    /// <summary>
    /// rdrjob's REST API while the job runs. Holding rdrd keeps the job waiting for its data.
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// Reads job 7's monitor on port 2007. Callers use it only after the API has answered,
        /// because a null answer cannot be parsed.
        /// </summary>
        private static JObject Monitor()
        {
            return JObject.Parse(Rig.Api(HttpMethod.Get, 7, "monitor"));
        }

        [Fact]
        public void StatusAndMonitor_FollowTheRunningJob()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                // rdrd is frozen before rdrjob starts, so the job cannot finish loading and is
                // still RUNNING when the status route first answers.
                rig.SignalRdrd("STOP");
                var job = rig.Start("7 test");
                Rig.Until(() => Rig.Api(HttpMethod.Get, 7, "status") != null);
                Assert.Equal("\"RUNNING\"", Rig.Api(HttpMethod.Get, 7, "status"));

                rig.SignalRdrd("CONT");
                Rig.Until(() => Rig.Api(HttpMethod.Get, 7, "status") == "\"END\"");
                var monitor = Monitor();
                Assert.Equal(7, (int)monitor["job_id"]);
                Assert.Equal("erp", (string)monitor["job_name"]);
                Assert.Equal("Test", (string)monitor["operation"]);
                Assert.Equal("Success", (string)monitor["result"]);
                Assert.Equal(11, Steps(monitor).Count);
                Assert.NotNull(monitor["start_time"]);
                job.WaitForExit();
            }
        }

        [Fact]
        public void PauseAndResume_HoldTheJobBeforeItsNextStep()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                rig.SignalRdrd("STOP");
                var job = rig.Start("7 test");
                Rig.Until(() => Rig.Api(HttpMethod.Get, 7, "pause") != null);
                Assert.Equal("\"PAUSED\"", Rig.Api(HttpMethod.Get, 7, "status"));

                rig.SignalRdrd("CONT");
                // Warning shows once the pause has taken effect. The 1.5 s sleep then checks that
                // no step starts while the job is paused, so the root still holds only UpdateJob.
                Rig.Until(() => (string)Monitor()["result"] == "Warning");
                Thread.Sleep(1500);
                var monitor = Monitor();
                Assert.Equal("The job is paused by the user", (string)monitor["detail"]["Description"]);
                Assert.Equal("UpdateJob", Actions(monitor));

                Rig.Api(HttpMethod.Get, 7, "resume");
                job.WaitForExit();
                Assert.Equal(0, job.ExitCode);
                var session = rig.Session(7);
                Assert.Equal("Success", (string)session["result"]);
                Assert.Contains("The job goes on", Log(session));
            }
        }

        [Fact]
        public void Cancel_EndsTheSessionCancelledAndExitsWith98()
        {
            using (var rig = new Rig())
            {
                // The ten-second sleep keeps the job inside PostScript until the cancel arrives.
                // The script must be made executable and set on the job before StartRdrd writes
                // jobs.json.
                string script = Path.Combine(rig.Folder, "slow.sh");
                File.WriteAllText(script, "#!/bin/sh\nsleep 10\n");
                System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
                rig.Job(7)["profile"]["post_script"] = script;
                rig.StartRdrd();
                var job = rig.Start("7 test");
                // Until the API is up, the answer is null, which makes this check false instead of
                // throwing.
                Rig.Until(() => Rig.Api(HttpMethod.Get, 7, "monitor")?.Contains("\"PostScript\"") == true);

                Rig.Api(HttpMethod.Delete, 7, "cancel");
                job.WaitForExit();
                Assert.Equal(98, job.ExitCode);
                var posted = Assert.Single(rig.PostedSessions());
                Assert.Equal(JobResult.Cancelled, posted["result"].ToObject<JobResult>());
            }
        }
    }
}

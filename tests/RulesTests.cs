/*
 * Checks how rdrjob fails: a job that cannot load, an unknown operation, a failed step with
 * dependents, a failed step without a parent, and one VM lacking a backup. Each test edits the
 * sample jobs or appliance records before rdrd and rdrjob start. It then reads the session file,
 * the posted sessions, or the exception report rdrjob writes in the working folder.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using zenmerio.rdr.domain.models;
using static rdrjob.Tests.Session;

namespace rdrjob.Tests
{
    /// <summary>The rules and failure paths that the operations rest on.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Each case breaks one thing the load checks. The run must end in Error with the load as
        /// its only root step, whose description contains the reason.
        /// </summary>
        [Theory]
        [InlineData("unknown job", "The job does not exist")]
        [InlineData("no VMs", "The job has no VMs")]
        [InlineData("not a client", "is not a client")]
        [InlineData("unknown server type", "is not VMware or Hyperv")]
        [InlineData("empty credentials", "username or password are null or empty")]
        [InlineData("not Ready", "The job status does not allow this operation")]
        public void JobThatFailsToLoad_EndsInErrorAndRunsNoStep(string fault, string reason)
        {
            using (var rig = new Rig())
            {
                var job = rig.Job(7);
                switch (fault)
                {
                    // Renumbered 70, job 7 no longer exists in rdrd.
                    case "unknown job": job["id"] = 70; break;
                    case "no VMs": job["vms"] = null; break;
                    // The profile now names server 5, which the test expects to have no client in
                    // ueb.json.
                    case "not a client": job["profile"]["server_id"] = 5; break;
                    case "unknown server type": rig.Ueb["clients"]["1"]["ServerType"] = "Unknown"; break;
                    case "empty credentials": rig.Ueb["vmware_credentials"]["1"]["username"] = ""; break;
                    case "not Ready": job["status"] = "Failover"; break;
                }
                rig.StartRdrd();
                // The exit code is 0 although the job fails, because the failure is reported in
                // the session.
                Assert.Equal(0, rig.Run("7 test"));

                var session = rig.Session(7);
                Assert.Equal("Error", (string)session["result"]);
                var load = Assert.Single(Steps(session));
                Assert.Equal(JobResult.Error, Result(load));
                Assert.Contains(reason, (string)load["Description"]);
                Assert.Equal(JobResult.Error, Assert.Single(rig.PostedSessions())["result"].ToObject<JobResult>());
            }
        }

        [Fact]
        public void UnknownOperation_IsLoggedAndWrittenForElkcollect()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                // An unknown operation gives a non-zero exit code and an exception report. The
                // report's name has a space before the job id and is matched as written.
                Assert.NotEqual(0, rig.Run("7 restore"));

                var report = JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(rig.Folder, "rdrjob_exception_ 7.elkcollect")));
                Assert.Equal("Invalid Action", (string)report["exception"]["Message"]);
            }
        }

        /// <summary>
        /// StartIR fails for every VM: the steps that depend on it do not run, UpdateBackupCertified
        /// (ignoreError) runs anyway, and the job fails.
        /// </summary>
        [Fact]
        public void FailedParent_SkipsItsDependentsButNotIgnoreErrorSteps()
        {
            using (var rig = new Rig())
            {
                // With these three records empty, no instance has a backup, WIR backup or replica
                // in the stub, so every VM's StartIR is refused.
                foreach (var records in new[] { "backups", "wir_backups", "replicas" })
                    rig.Ueb[records] = new JObject();
                rig.StartRdrd();
                Assert.Equal(0, rig.Run("7 test"));

                var session = rig.Session(7);
                Assert.Equal("Error", (string)session["result"]);
                Assert.Equal("UpdateJob Ueb_StartIR", Actions(session));
                Assert.Equal(JobResult.Error, Result(Step(session, JobStepAction.Ueb_StartIR)));
                Assert.Contains("Start (UpdateBackupCertified)", Log(session));
            }
        }

        /// <summary>
        /// StorageMove fails (no VM reference): the steps after it, which have no parent, do not
        /// run, and the job stays failed over.
        /// </summary>
        [Fact]
        public void FailedStep_StopsTheStepsWithoutParentAfterIt()
        {
            using (var rig = new Rig())
            {
                var job = rig.Job(7);
                // The job is put in Failover without a real failover, so its VMs have no VM
                // reference and StorageMove fails. The status rdrd keeps stays Failover.
                job["status"] = "Failover";
                foreach (var vm in job["vms"])
                    vm["is_failover"] = true;
                rig.StartRdrd();
                Assert.Equal(0, rig.Run("7 commit"));

                var session = rig.Session(7);
                Assert.Equal("Error", (string)session["result"]);
                Assert.Equal("UpdateJob StorageMove", Actions(session));
                Assert.Equal("Failover", (string)rig.RdrdJob(7)["status"]);
            }
        }

        /// <summary>
        /// A VM with no backup fails alone: later phases skip it with their "previous error"
        /// message while the other VMs go on.
        /// </summary>
        [Fact]
        public void VmWithoutBackup_FailsAloneAndIsSkippedLater()
        {
            using (var rig = new Rig())
            {
                ((JObject)rig.Ueb["backups"]).Remove("101");
                // Removing the backups of instance 101 makes erp-db's StartIR fail while the other
                // VMs go on. The exit code is not checked here.
                rig.StartRdrd();
                rig.Run("7 test");

                var session = rig.Session(7);
                var startIR = Vm(session, JobStepAction.Ueb_StartIR, "erp-db");
                Assert.Equal(JobResult.Error, Result(startIR));
                Assert.Equal("The VM has no backup on the appliance", (string)startIR["Description"]);
                Assert.Equal(JobResult.Cancelled, Result(Vm(session, JobStepAction.ReconfigureResources, "erp-db")));
                var powerOn = Vm(session, JobStepAction.PowerOn, "erp-db");
                Assert.Equal(JobResult.Cancelled, Result(powerOn));
                // The expected description starts with two spaces, matching the indented log line.
                Assert.Equal("  [erp-db] Not powered on: the VM failed in a previous step", (string)powerOn["Description"]);
                Assert.Contains("[erp-db] Network not reconfigured: the VM failed in a previous step", Log(session));
                Assert.All(new[] { "erp-app", "erp-web" }, vm => Assert.Equal(JobResult.Success, Result(Vm(session, JobStepAction.PowerOn, vm))));
            }
        }
    }
}

/*
 * Runs each rdrjob operation end to end through Rig against the sample jobs and appliance records.
 * Each test then checks the exit code, the session file's result, root actions and trace, the job
 * state rdrd keeps, and the sessions posted to rdrd. rdrd keeps running between runs and ueb.json
 * is rewritten at each start. That lets a test chain operations and change the appliance data in
 * between.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;
using zenmerio.rdr.domain.models;
using static rdrjob.Tests.Session;

namespace rdrjob.Tests
{
    /// <summary>The operations, each run as a user runs it.</summary>
    public class JobsTests
    {
        /// <summary>
        /// Run in Madrid: the replica's last recovery point is the instant of its Unix timestamp,
        /// and the log is named with the 24-hour clock.
        /// </summary>
        [Fact]
        public void Test_OnVMware_RunsEveryStepAndLeavesTheJobReady()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                // TZ=Europe/Madrid is set only for the rdrjob process, so only its local times
                // follow Madrid.
                Assert.Equal(0, rig.Run("7 test", "Europe/Madrid"));

                var session = rig.Session(7);
                Assert.Equal("Success", (string)session["result"]);
                // The whole ordered string is compared, so a missing or moved root step fails the
                // test.
                Assert.Equal("UpdateJob Ueb_StartIR ReconfigureResources PowerOn PowerOff Phase_Prepare_WIR_VMSnapshotAdd DeleteAllVMs Ueb_StopIR CheckRPORules UpdateCompliance PostScript", Actions(session));
                Assert.Contains("vCenter localhost: [erp-app] snapshot", Log(session));
                Assert.Contains("[erp-db] SetBackupCertified(backupid=5002,vm_state=Poweron)", Log(session));
                Assert.Contains("echo exited with 0: 7 Test", Log(session));

                var job = rig.RdrdJob(7);
                Assert.Equal("Ready", (string)job["status"]);
                Assert.All(job["vms"], vm => Assert.True((int)vm["rpo"] > 0));
                // last_rp is compared as Unix seconds, that is, as an instant and not as a
                // wall-clock reading.
                Assert.Equal(1765580400, new DateTimeOffset((DateTime)job["vms"][2]["last_rp"]).ToUnixTimeSeconds());

                var posted = Assert.Single(rig.PostedSessions());
                // The posted start is converted to Madrid time and its hour must occur in the
                // trace. For example, a start at 15:04 Madrid gives "_15.", which a 12-hour name
                // with "_03." would not contain.
                var start = TimeZoneInfo.ConvertTime((DateTime)posted["start_time"], TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid"));
                Assert.Contains(start.ToString("_HH."), (string)posted["debug_trace"]);
            }
        }

        [Fact]
        public void Test_OnHyperV_TakesTheHyperVBranches()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                // Job 8 must go through the Hyper-V calls. The stub names the started VM "hv-"
                // plus its name, and StopIR is logged with the hv_ir type.
                Assert.Equal(0, rig.Run("8 test"));

                var session = rig.Session(8);
                Assert.Equal("Success", (string)session["result"]);
                Assert.Contains("StartIR completed as files01 - VM UUID (hv-files01)", Log(session));
                Assert.Contains("StopIR hv_ir instance 201", Log(session));
            }
        }

        [Fact]
        public void Test_OfSanJob_RegistersStorages()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                Assert.Equal(0, rig.Run("9 test"));

                var session = rig.Session(9);
                Assert.Equal("Success", (string)session["result"]);
                Assert.Equal("UpdateJob", Actions(session));
            }
        }

        /// <summary>
        /// Both operations bring the VMs up on a network of their own and leave every VM marked
        /// failed over with a VM reference. They differ only in that network and in the status rdrd
        /// records.
        /// </summary>
        [Theory]
        [InlineData("failover", "Failover", "production")]
        [InlineData("instantlab", "InstantLab", "rdr-test")]
        public void Failover_PowersOnTheVMsOnItsNetworkAndMarksThem(string operation, string status, string network)
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                Assert.Equal(0, rig.Run("7 " + operation));

                var session = rig.Session(7);
                Assert.Equal("Success", (string)session["result"]);
                Assert.Contains("[erp-db] connect to network " + network, Log(session));
                Assert.Contains("[erp-db] power on", Log(session));

                var job = rig.RdrdJob(7);
                Assert.Equal(status, (string)job["status"]);
                Assert.All(job["vms"], vm => Assert.True((bool)vm["is_failover"] && (string)vm["vm_ref"] != null));
            }
        }

        /// <summary>
        /// The replica keeps the backup id of its first failover; a newer recovery point came since.
        /// </summary>
        [Fact]
        public void Failover_Again_AuditsTheRecoveryPointOfTheStoredBackup()
        {
            using (var rig = new Rig())
            {
                // The third VM keeps failover id 7001, and replica 31 gains a newer point,
                // snap-31-2 with backup 7002, appended last. The stub's GetLastReplica returns the
                // last element, so auditing the latest point would name snap-31-2, while the
                // expected log names snap-31-1.
                rig.Job(7)["vms"][2]["failover_id"] = "7001";
                ((JArray)rig.Ueb["recovery_points"]["31"]).Add(JObject.Parse("{ \"snap_id\": \"snap-31-2\", \"timestamp\": \"1765584000\", \"backup_id\": 7002 }"));
                rig.StartRdrd();
                Assert.Equal(0, rig.Run("7 failover"));

                var session = rig.Session(7);
                Assert.Equal("Success", (string)session["result"]);
                Assert.Contains("StartReplicaAudit replica 31 -> /replica/31/snap-31-1", Log(session));
            }
        }

        [Fact]
        public void Commit_AfterFailover_CommitsTheVMsAndLeavesTheJobReady()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                // Failover runs first, so rdrd holds job 7 in Failover with its VMs marked, and
                // the commit run starts from that state.
                Assert.Equal(0, rig.Run("7 failover"));
                Assert.Equal(0, rig.Run("7 commit"));

                var session = rig.Session(7);
                Assert.Equal("Success", (string)session["result"]);
                Assert.Equal("UpdateJob StorageMove CommitVMs Ueb_StopIR ChangeStatus PostScript", Actions(session));
                Assert.Contains("[erp-web] move storage to datastore2", Log(session));
                Assert.Contains("[erp-db] move storage to datastore1", Log(session));
                Assert.Contains("StopIR vm_ir instance 101 delete=False", Log(session));
                // A VM node can end Cancelled while the session result stays Success.
                Assert.Equal(JobResult.Cancelled, Result(Vm(session, JobStepAction.Ueb_StopIR, "erp-app")));

                var job = rig.RdrdJob(7);
                Assert.Equal("Ready", (string)job["status"]);
                Assert.All(job["vms"], vm => Assert.False((bool)vm["is_failover"]));
            }
        }

        /// <summary>
        /// The steps after power-off ignore errors: the job goes back to Ready though StopIR fails
        /// for a replica the appliance no longer has.
        /// </summary>
        [Fact]
        public void Discard_AfterFailover_GoesBackToReadyEvenWhenCleanupFails()
        {
            using (var rig = new Rig())
            {
                rig.StartRdrd();
                // The failover runs while replica 103 is still present, and the replica is dropped
                // only afterwards. Because Start rewrites ueb.json, the discard run sees it gone
                // and the stub's StopIR for erp-web fails.
                Assert.Equal(0, rig.Run("7 failover"));
                ((JObject)rig.Ueb["replicas"]).Remove("103");
                Assert.Equal(0, rig.Run("7 discard"));

                var session = rig.Session(7);
                Assert.Equal("Success", (string)session["result"]);
                Assert.Contains("[erp-app] back to WinPE", Log(session));
                Assert.Contains("StopIR vm_ir instance 101 delete=True", Log(session));
                Assert.Equal(JobResult.Error, Result(Vm(session, JobStepAction.Ueb_StopIR, "erp-web")));
                Assert.Equal("Ready", (string)rig.RdrdJob(7)["status"]);
            }
        }
    }
}

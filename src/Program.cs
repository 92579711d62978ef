/*
 * Runs one disaster-recovery job from the command line: the arguments give a job id, an operation
 * name and an optional boolean. It opens a log file, hosts a local OWIN Web API on port 2000 plus
 * the job id while the work runs, and loads and checks the job through GetJob. It then hands the
 * job to a UEB or SAN step sequence built with StepsManager, and afterwards sends the session
 * summary to elkcollect. Shared static state (Status, CancellationTokenSource, _flagPause, jobId)
 * is changed by the public Set* methods, and running code polls it through CheckPause.
 */
using zenmerio.rdr;
using zenmerio.rdr.domain.models;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Dependencies;
using Microsoft.Owin.Hosting;
using Owin;
using System.IO;
using rdrjob.Management;
using zenmerio.rdr.common;
using rdrjob.Rdrd;
using rdrjob.Resources;
using zenmerio.rdr.ueb;
using zenmerio.rdr.ueb.dtos;
using zenmerio.rdr.domain.dtos;
using Newtonsoft.Json;

namespace rdrjob
{
    class Program
    {
        /// <summary>
        /// Process exit codes; UserCancelled is the code passed to Environment.Exit by
        /// SetJobCancel.
        /// </summary>
        internal enum ExitCodes
        {
            Ok = 0,

            UserCancelled = 98
        }
        /// <summary>
        /// Coarse job state: Main sets RUNNING at startup, and only the Set* methods change it
        /// afterwards.
        /// </summary>
        internal enum StatusTypes
        {
            RUNNING,
            PAUSED,
            CANCELLED,
            END
        }
        /// <summary>
        /// OWIN startup type passed to WebApp.Start; it wires Web API with the shared JSON
        /// serializer settings from Helper.
        /// </summary>
        public class Startup
        {
            public void Configuration(IAppBuilder appBuilder)
            {
                HttpConfiguration config = new HttpConfiguration();
                config.Formatters.JsonFormatter.SerializerSettings = Helper.GetJsonSerializerSettings; 
                // Only attribute routing is mapped, so a controller action is reachable only if it
                // declares its route with attributes.
                config.MapHttpAttributeRoutes();
                appBuilder.UseWebApi(config);
            }
        }

        #region Properties
        /// <summary>
        /// The setter is private, so outside code changes the state only through SetJobPause,
        /// SetJobContinue, SetJobCancel and SetJobEnd.
        /// </summary>
        internal static StatusTypes Status { get; private set; }
        /// <summary>
        /// Created in Main before any operation starts; SetJobCancel cancels it just before exiting
        /// the process.
        /// </summary>
        internal static CancellationTokenSource CancellationTokenSource;
        internal static DateTime StartTime;
        /// <summary>
        /// Written by SetJobPause and SetJobContinue, and read in CheckPause's wait loop to decide
        /// when work may resume.
        /// </summary>
        private static bool _flagPause = false;
        /// <summary>
        /// Parsed from args[0]; if that is not an integer, TryParse leaves 0, so the API port
        /// becomes 2000.
        /// </summary>
        internal static int jobId;
        #endregion

        #region Main
        static void Main(string[] args)
        {
            // Subscribed first so that failures anywhere later in Main are logged and forwarded to
            // elkcollect.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            Thread.CurrentThread.Name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
            CancellationTokenSource = new CancellationTokenSource();
            StartTime = DateTime.Now;
            Status = StatusTypes.RUNNING;

            bool trial = false;
            // args[0] and args[1] are required; with fewer than two arguments, indexing throws
            // before logging starts.
            Int32.TryParse(args[0], out jobId);
            string operation = args[1];
            if(args.Length > 2)
            {
                // Accepts "true" or "false" in any letter case; any other text leaves trial false.
                Boolean.TryParse(args[2], out trial);
            }

            string logDirectory = @"/usr/bp/logs.dir/rdr/";

            // The fixed log directory is used only on Unix; elsewhere logs go to a "logs" folder
            // under the current directory.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                logDirectory = Path.Combine(Directory.GetCurrentDirectory(), "logs");
            }

            // The time stamp has minute resolution, giving names like
            // rdrjob_12_test_yyyy.MM.dd_HH.mm.log, so two runs of the same job and operation
            // within one minute get the same file name.
            string date = DateTime.Now.ToString("yyyy.MM.dd_HH.mm");
            string logFileName = $"rdrjob_{jobId}_{operation}_{date}.log";
            string logFilePath = Path.Combine(logDirectory, logFileName);            
            Logger.Init(logFilePath,false);
            Logger.Information("Starting rdr-job: " + string.Join(" ", args));
            
            #region **REST API**
            
            int port = 2000 + jobId;
            string url = "http://localhost:" + port;
            // The host is disposed only when this block ends, so the API stays reachable through
            // the operation, the elkcollect upload and the final wait.
            using (WebApp.Start<Startup>(url))
            {
                

                Logger.Information("REST API Listening on " + url);
                #endregion
                // The operation name is compared in lower case; an unknown name throws, the
                // unhandled-exception handler reports it, and no session upload happens.
                switch (operation.ToLower())
                {
                    case "test":
                        Test(jobId);
                        break;
                    case "failover":
                        Failover(jobId, false);
                        break;
                    case "instantlab":
                        Failover(jobId, true);
                        break;
                    case "discard":
                        DiscardFailover(jobId);
                        break;
                    case "commit":
                        CommitFailover(jobId);
                        break;
                    default:
                        throw new Exception("Invalid Action");
                }

                // The upload reads the session's debug trace, so it runs only after the operation
                // has finished writing to the session.
                Logger.Information("Invoking elkcollect session...");
                Invoke_ElkCollect_Session();
                Logger.Information($"Wait 5 seconds");
                // Keeps the process and its REST host alive for five more seconds before the host
                // is disposed.
                Thread.Sleep(5000);
                Logger.Information("Ending rdr-job: " + string.Join(" ", args));
            }
        }
        #endregion

        #region actions by user request
        /// <summary>
        /// Only the Test operation has a SAN path; for each operation, a null job from GetJob or
        /// any other job type does nothing.
        /// </summary>
        private static void Test(int jobId)
        {
            job job = GetJob(jobId, JobOperationType.Test);
            if (job != null)
            {
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_Test(job);
                        break;
                    case JobType.SAN:
                        San_Test(job);
                        break;
                    default: break;
                }
            }
        }
        /// <summary>
        /// Only UEB jobs have discard steps; SAN jobs are accepted but no work is done.
        /// </summary>
        private static void DiscardFailover(int jobId)
        {
            job job = GetJob(jobId, JobOperationType.DiscardFailover);
            if (job != null)
            {
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_DiscardFailover(job);
                        break;
                    case JobType.SAN:
                        break;
                    default: break;
                }
            }
        }
        private static void CommitFailover(int jobId)
        {
            job job = GetJob(jobId, JobOperationType.CommitFailover);
            if (job != null)
            {
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_CommitFailover(job);
                        break;
                    case JobType.SAN:
                        break;
                    default: break;
                }
            }
        }
        /// <summary>
        /// useTestNetwork picks InstantLab or Failover as the session's operation type; GetJobData
        /// applies the same checks to both.
        /// </summary>
        private static void Failover(int jobId, bool useTestNetwork)
        {
            job job = GetJob(jobId, (useTestNetwork ? JobOperationType.InstantLab : JobOperationType.Failover));
            if (job != null)
            {
                switch (job.JobType)
                {
                    case JobType.UEB:
                        Ueb_Failover(job, useTestNetwork);
                        break;
                    case JobType.SAN:
                        break;
                    default: break;
                }
            }
        }
        #endregion
        #region rest api flag actions
        /// <summary>
        /// Only raises the flag; the running work pauses at its next CheckPause call.
        /// </summary>
        public static void SetJobPause()
        {
            Status = StatusTypes.PAUSED;
            _flagPause = true;
        }
        public static void SetJobContinue()
        {
            Status = StatusTypes.RUNNING;
            _flagPause = false;
        }
        /// <summary>
        /// Order matters: the token is cancelled and all sessions are finished before logging and
        /// Environment.Exit, which ends the process with code 98. Because of that exit, the rest of
        /// Main, including the elkcollect session upload, does not run.
        /// </summary>
        public static void SetJobCancel()
        {
            Status = StatusTypes.CANCELLED;
            CancellationTokenSource.Cancel();
            string message = Messages.messageJobKilledUser;
            SessionManager.GetInstance().FinishAllOnCancel(message);
            Logger.Error(new Exception(message));
            Environment.Exit((int)ExitCodes.UserCancelled);
        }
        public static void SetJobEnd()
        {
            Status = StatusTypes.END;
        }
        #endregion
        #region CheckPause

        /// <summary>
        /// Called by running work at safe points, and costs at least 100 ms per call. The root
        /// result is captured before pausing so that UpdateRootNode can restore it after resuming.
        /// While paused, the calling thread polls the flag every 500 ms with no timeout, and only
        /// SetJobContinue or SetJobCancel ends the wait.
        /// </summary>
        public static void CheckPause()
        {
            Thread.Sleep(100);
            JobResult pauseStatus = SessionManager.GetInstance().RootResult;
            if (_flagPause)
            {
                Logger.Information(Messages.warningPauseByUser);
                SessionManager.GetInstance().UpdatePauseSession(Messages.warningPauseByUser);
                while (_flagPause)
                {
                    Thread.Sleep(500);
                }
                Logger.Information(Messages.infoContinueJob);
                SessionManager.GetInstance().UpdateRootNode(pauseStatus, string.Empty);
            }
        }
        #endregion

        #region controlEvents

        /// <summary>
        /// Logs the exception and sends it to elkcollect.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error("CurrentDomain_UnhandledException()");
            Logger.Error((Exception)e.ExceptionObject);
            Invoke_ElkCollect_Exception((Exception)e.ExceptionObject);
        }
        #endregion

        #region Commons
        /// <summary>
        /// The session is initialised before the fetch so that loading the job is recorded as a
        /// step. On failure the session is closed with a false result and null is returned, which
        /// makes every caller skip the operation.
        /// </summary>
        private static job GetJob(int jobId, JobOperationType operationType)
        {
            SessionManager.GetInstance().Init(jobId, operationType);
            job job;
            if (!GetJobData(jobId, operationType, out job))
            {
                SessionManager.GetInstance().EndSession(false);
                job = null;
            }
            return job;
        }

        /// <summary>
        /// Runs all loading and validation inside Common.ControlExecution on a root step. Success
        /// is read from node.Result afterwards, not from the lambda directly. result is assigned
        /// even when validation failed, but GetJob discards it in that case.
        /// </summary>
        private static bool GetJobData(int jobId, JobOperationType operationType, out job result)
        {
            using (var bl = new BoxLogger("Getting job data"))
            {

                JobStep node = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.UpdateJob);

                job localJob = null;
                Common.ControlExecution(node, () =>
                {
                    var api = new RdrWrapper();
                    localJob = api.GetJob(jobId);
                    if (localJob == null)
                    {
                        throw new Exception(Messages.exceptionJobNoExists);
                    }
                    if (localJob.vms == null)
                    {
                        throw new Exception(Messages.exceptionJobNoVms);
                    }

                    Logger.Information($"  Job Name: {localJob.name}");
                    SessionManager.GetInstance().ChangeRootName(localJob.name);

                    // Clears state and last recovery point on every VM so that no stale values
                    // from the fetched record are carried into the run.
                    foreach(var vm in localJob.vms)
                    {
                        vm.vm_state = VirtualMachineState.Unknown;
                        vm.last_rp = null;
                    }

                    // The profile's server_id must resolve to a UEB client of type VMware or
                    // Hyper-V; otherwise loading fails with a descriptive exception.
                    UEBClient uebClient = GetUEB.GetClient(localJob.profile.server_id);
                    if(uebClient == null)
                    {
                        throw new Exception($"GetUEB.GetClient(serverid={localJob.profile.server_id}): ServerId is not a client (protected asset) on this UEB/RS.");
                    }
                    if (uebClient.ServerType == ServerType.Unknown)
                    {
                        throw new Exception($"GetUEB.GetClient(serverid={localJob.profile.server_id}): ServerId on this UEB/RS is not VMware or Hyperv.");
                    }
                    SessionManager.GetInstance().UpdateServerType(uebClient.ServerType);
                    

                    // For VMware, address, user and password are replaced with the stored VMware
                    // credentials, and the password is decoded from Base64. Other server types
                    // keep the client's own values.
                    if (uebClient.ServerType == ServerType.VMware)
                    {
                        UEBVmwareCredential credentials = GetUEB.GetVMwareCredentials(localJob.profile.server_id);
                        if (String.IsNullOrEmpty(credentials.username) || String.IsNullOrEmpty(credentials.password))
                        {
                            throw new Exception($"GetUEB.GetVMwareCredentials(serverid={localJob.profile.server_id}): ServerId username or password are null or empty.");
                        }
                        uebClient.Ip = credentials.address;
                        uebClient.Username = credentials.username;
                        uebClient.Password = (credentials.password).FromBase64();
                    }
                        // The resolved connection data is copied into a ServerDto on the profile,
                        // which the later steps receive through the job object.
                        localJob.profile.server = new ServerDto { Name = uebClient.Name, Ip = uebClient.Ip, Username = uebClient.Username, Password = uebClient.Password, ServerType = uebClient.ServerType };
                    Logger.Information($"  Server type: {localJob.profile.server.ServerType} Ip: {localJob.profile.server.Ip} User: {localJob.profile.server.Username}");

                    switch (operationType)
                    {   
                        case JobOperationType.Test:
                        case JobOperationType.Failover:
                        case JobOperationType.InstantLab:
                            // If any VM has a failover_id, only those VMs are kept; if none has
                            // one, all are kept. Example: of three VMs where only one has "abc",
                            // one VM remains; with none set, all three remain.
                            if (localJob.vms.Any(a => !String.IsNullOrEmpty(a.failover_id)))
                            {
                                localJob.vms = localJob.vms.Where(a => !String.IsNullOrEmpty(a.failover_id)).ToList();
                            };
                            // A failover_id of "TRUE" in any letter case only marks the VM for
                            // selection, so it is cleared to null after filtering; ToList copies
                            // the list but the VM objects themselves are modified.
                            localJob.vms.ToList().ForEach(f => { if (f.failover_id != null && f.failover_id.ToUpper() == "TRUE") { f.failover_id = null; } });

                            // Test, failover and instant lab require a Ready job; discard and
                            // commit below require the opposite.
                            if (localJob.status != JobStatus.Ready)
                            {
                                throw new Exception(Messages.exceptionInvalidOperation);
                            }                            
                            break;
                        case JobOperationType.DiscardFailover:
                        case JobOperationType.CommitFailover:
                            // Only VMs flagged as failed over are kept; this may leave an empty
                            // list, which is not checked here.
                            localJob.vms = localJob.vms.Where(a => a.is_failover).ToList();
                            localJob.vms.ToList().ForEach(f => { if (f.failover_id != null && f.failover_id.ToUpper() == "TRUE") { f.failover_id = null; } });

                            if (localJob.status == JobStatus.Ready)
                            {
                                throw new Exception(Messages.exceptionInvalidOperation);
                            }
                            break;
                        default:
                            throw new Exception("Invalid Operation");
                    }
                    return JobResult.Ok;
                });
                result = localJob;
                return node.Result == JobResult.Ok;
            }
        }
        #endregion
        #region elkcollect exception method
        /// <summary>
        /// Packs the exception with the module name into JSON and hands it to Helper.Run_Elkcollect
        /// under the rdr_exception prefix, with a file name carrying the job id.
        /// </summary>
        private static void Invoke_ElkCollect_Exception(Exception ex)
        {
            var elkPrefix = "rdr_exception";
            dynamic elkCollectData = new System.Dynamic.ExpandoObject();
            elkCollectData.exception = ex;
            elkCollectData.module = "rdrjob";
            var serializedData = JsonConvert.SerializeObject(elkCollectData);
            string filename = $"rdrjob_exception_ {Program.jobId}.elkcollect";
            Helper.Run_Elkcollect(filename, serializedData, elkPrefix);
        }
        #endregion
        #region elkcollect method
        /// <summary>
        /// Builds the session summary (ids, times, result, root step tree, operation and the full
        /// debug trace) and sends it as JSON under the rdr_session prefix.
        /// </summary>
        private static void Invoke_ElkCollect_Session()
        {
            var elkPrefix = "rdr_session";            

            dynamic elkCollectData = new System.Dynamic.ExpandoObject();
            job_session session = SessionManager.GetInstance()._jobSession;
            string debugTrace;
            // FileShare.ReadWrite lets the trace be read while another handle still has the file
            // open for writing.
            using (FileStream fs = new FileStream(session.debug_trace, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
            {
                debugTrace = sr.ReadToEnd();
            }
            elkCollectData.id = SessionManager.GetInstance().session_id;
            elkCollectData.job_name = SessionManager.GetInstance()._rootNode.Name;
            elkCollectData.job_id = session.job_id;
            elkCollectData.start_time = session.start_time;
            elkCollectData.end_time = session.end_time;
            elkCollectData.result = session.result.ToString();
            elkCollectData.detail = SessionManager.GetInstance()._rootNode;
            elkCollectData.debug_trace = debugTrace;
            elkCollectData.operation = session.operation.ToString();
                        
            Helper.Run_Elkcollect("rdrjob_sesion_" + elkCollectData.job_id + ".elkcollect", JsonConvert.SerializeObject(elkCollectData), elkPrefix);
        }
        #endregion
        #region UebMethods
        /// <summary>
        /// Returns a new wrapper on every access; outside Unix it targets localhost port 80 with
        /// fixed credentials, while on Unix the parameterless constructor is used.
        /// </summary>
        internal static UebWrapper GetUEB
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                    return new UebWrapper("localhost", 80, "root", "<password>");
                else
                    return new UebWrapper();
            }
        }

        /// <summary>
        /// Every step except UpdateBackupCertified is added with the StartIR step as its parent.
        /// UpdateBackupCertified is added at top level with ignoreError set. Nothing runs until
        /// Execute.
        /// </summary>
        private static void Ueb_Test(job job)
        {
            var sm = new StepsManager<Ueb_Operations>(job.id, JobOperationType.Test, new Ueb_Operations(job));
            var pw = sm.AddStep(op => op.StartIR(true));
            sm.AddStep(op => op.ReconfigureResources(true), parent: pw);
            sm.AddStep(op => op.PowerOn(), parent: pw);
            sm.AddStep(op => op.PowerOff(), parent: pw);
            sm.AddStep(op => op.WIR_CreateVMSnapshot(), parent: pw);
            sm.AddStep(op => op.DeleteAllVMs(), parent: pw);
            sm.AddStep(op => op.StopIR(false, true, true), parent: pw);
            sm.AddStep(op => op.CheckRPORules(), parent: pw);
            sm.AddStep(op => op.UpdateCompliance(), parent: pw);
            sm.AddStep(op => op.UpdateBackupCertified(), ignoreError: true);
            sm.AddStep(op => op.PostScript(JobOperationType.Test), parent: pw);
            sm.Execute();
        }
        /// <summary>
        /// The same flag decides the session operation, the job status written by ChangeStatus and
        /// the network passed to ReconfigureResources, so an instant lab ends in status InstantLab
        /// and a failover in Failover.
        /// </summary>
        private static void Ueb_Failover(job job, Boolean isUseTestNetwork)
        {
            JobOperationType operation = isUseTestNetwork ? JobOperationType.InstantLab : JobOperationType.Failover;
            JobStatus status = isUseTestNetwork ? JobStatus.InstantLab : JobStatus.Failover;
            var sm = new StepsManager<Ueb_Operations>(job.id, operation, new Ueb_Operations(job));
            var pw = sm.AddStep(op => op.StartIR(false));
            sm.AddStep(op => op.WIR_RevertToSnapshot(), parent: pw);
            sm.AddStep(op => op.ReconfigureResources(isUseTestNetwork), parent: pw);
            sm.AddStep(op => op.PowerOn(), parent: pw);
            sm.AddStep(op => op.ChangeStatus(status), parent: pw);
            sm.AddStep(op => op.PostScript(operation), parent: pw);
            sm.Execute();
        }
        /// <summary>
        /// All five steps are top-level with no ignoreError; they are added in order: storage move,
        /// commit, stop IR, back to Ready, post-script.
        /// </summary>
        private static void Ueb_CommitFailover(job job)
        {
            var sm = new StepsManager<Ueb_Operations>(job.id, JobOperationType.CommitFailover, new Ueb_Operations(job));
            sm.AddStep(op => op.StorageMove());
            sm.AddStep(op => op.CommitVMs());
            sm.AddStep(op => op.StopIR(true, false));
            sm.AddStep(op => op.ChangeStatus(JobStatus.Ready));
            sm.AddStep(op => op.PostScript(JobOperationType.CommitFailover));
            sm.Execute();
        }
        /// <summary>
        /// Only PowerOff is added without ignoreError; every later step is added with ignoreError
        /// set.
        /// </summary>
        private static void Ueb_DiscardFailover(job job)
        {
            var sm = new StepsManager<Ueb_Operations>(job.id, JobOperationType.DiscardFailover, new Ueb_Operations(job));
            sm.AddStep(op => op.PowerOff());
            sm.AddStep(op => op.WIR_BackToWinPE(), ignoreError: true);
            sm.AddStep(op => op.StopIR(false, true), ignoreError: true);
            sm.AddStep(op => op.ChangeStatus(JobStatus.Ready), ignoreError: true);
            sm.AddStep(op => op.PostScript(JobOperationType.DiscardFailover), ignoreError: true);
            sm.Execute();
        }
        #endregion
        #region SanMethods
        /// <summary>
        /// The SAN test consists of a single storage registration step.
        /// </summary>
        private static void San_Test(job job)
        {
            var sm = new StepsManager<San_Operations>(job.id, JobOperationType.Test, new San_Operations(job));
            sm.AddStep(op => op.RegisterStorages());
            sm.Execute();
        }
        #endregion
    }
}

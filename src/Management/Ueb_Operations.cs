/*
 * Runs a job's per-VM instant-recovery steps against the appliance API (GetUEB) and the compute
 * host, which is VMware or Hyper-V. Each step creates a node in the SessionManager tree, builds
 * one long-running task per VM and hands them to Common.ParallelExecutions.
 * Common.ControlExecution runs each VM's work under its own child node, and the step's result is
 * then read from those nodes. StartIR writes failover_id, last_rp, vm_ref and is_failover onto the
 * job's VM objects. The WIR snapshot steps and UpdateBackupCertified read those fields later, so
 * StartIR has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos.New;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.hyperv;
using zenmerio.rdr.ueb.dtos;
using zenmerio.rdr.vmware;

namespace rdrjob.Management
{
    internal class Ueb_Operations : BaseOperations
    {
        /// <summary>
        /// Passed as the timeout argument to each appliance call here that starts or stops a
        /// recovery: StartIR_Vim, StartIR_Hv, Start_WIR, StartReplicaAudit and StopIR.
        /// </summary>
        const int IRTIMEOUTSEC = 900;

        /// <summary>
        /// The shared job cast with `as`, so this is null rather than an exception when the job is
        /// not a job_ueb.
        /// </summary>
        private job_ueb _jobUeb { get { return this._job as job_ueb; } }

        /// <summary>
        /// The job is handed to BaseOperations and read back below as _job.
        /// </summary>
        public Ueb_Operations(job job)
            : base(job)
        { }

        /// <summary>
        /// Phase 4: Start IR and create structure in ESX.
        /// Add all VMs running
        /// </summary>
        public bool StartIR(bool isTest)
        {
            // Each VM gets a task whose exceptions are captured on that VM's child node. One VM
            // failing therefore does not stop the others, and the step's result is computed from
            // all children at the end.
            using (var l = new BoxLogger("StartIR"))
            {

                // Parent node for every per-VM node; its SubSteps decide the return value.
                var node = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.Ueb_StartIR, "");

                //get appliance IP for HV. it should be configured in appliance network list.
                string uebIp = string.Empty;
                // The appliance IP is looked up once, and only when some VM is of type system,
                // because only that branch uses it. A lookup failure is only logged: uebIp stays
                // empty and each system VM then fails on its own with messageUEBNoIp.
                if (_job.vms.Any(a => a.vm_type == VirtualMachineType.system))
                {
                    try
                    {
                        List<UEBNetwork> networks = GetUEB.GetUEBNetworks();
                        // No network whose Id equals profile.appliance_network leaves uebIp empty,
                        // with the same per-VM failure.
                        var network = networks.FirstOrDefault(x => x.Id == _job.profile.appliance_network);

                        if (network != null) uebIp = network.Ip;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                    }
                }

                Common.ParallelExecutions(node, _job.vms.Select(vm => new Task<JobResult>(() =>
                {
                    // The child node is named after the VM and starts as Unknown until the
                    // lambda's result is recorded.
                    var vmNode = SessionManager.GetInstance().CreateNode(node, JobStepAction.Vm, vm.name, JobResult.Unknown);

                    return Common.ControlExecution(vmNode, () =>
                    {
                        if (vm.vm_type == VirtualMachineType.system)
                        {
                            // This check sits inside the task, so a missing IP fails each system
                            // VM's node separately and leaves WIR and replica VMs unaffected.
                            if (string.IsNullOrEmpty(uebIp))
                                throw new RDRException(Resources.Messages.messageUEBNoIp);

                            //If is not a test, always refresh the Last backupID and recovery point
                            if (isTest || (!isTest && string.IsNullOrEmpty(vm.failover_id)))
                            {
                                //get last backup from client
                                UebLastBackup lastVMBackup = GetUEB.GetLastVMBackup(vm.instance_id);

                                // The condition above reduces to isTest || failover_id empty. A
                                // test always takes the newest backup, while a repeated real
                                // failover keeps the stored failover_id and skips the lookup. A
                                // missing backup clears failover_id, so the check below throws
                                // messageUEBNoBackup.
                                if (lastVMBackup == null)
                                    vm.failover_id = null;
                                else
                                {
                                    // last_rp keeps the backup's start time. failover_id keeps the
                                    // backup id as text, which UpdateBackupCertified later passes
                                    // to SetBackupCertified.
                                    vm.last_rp = lastVMBackup.start_time_string;
                                    vm.failover_id = lastVMBackup.backup_id.ToString();
                                }

                                if (string.IsNullOrEmpty(vm.failover_id))
                                    throw new Exception(Resources.Messages.messageUEBNoBackup);
                            }

                            //change the vm name when needed so we dont't override same vm in the same server
                            string name = (string.IsNullOrEmpty(_job.suffix_name) ? vm.name : vm.name + _job.suffix_name);
                            // With vm.name "web01" and suffix_name "_dr", the VM is recovered as
                            // "web01_dr"; an empty suffix keeps "web01".
                            Logger.Information(string.Format("  [{0}] StartIR from backupid ({1}) as {2}", vm.name, vm.failover_id, name));

                            //get compute infraestructure attributes
                            switch ((ServerType)_job.profile.server.ServerType)
                            {
                                // A server type other than vmware or hyperv matches no case, so
                                // vm_ref is left unchanged and the VM still reports Success.
                                case ServerType.vmware:
                                    // A non-empty per-VM resource pool or datastore overrides the
                                    // profile default.
                                    string resourcePool = _job.profile.resource_pool_ref;
                                    if (!string.IsNullOrEmpty(vm.resource_pool_ref)) resourcePool = vm.resource_pool_ref;

                                    string datastore = _job.profile.datastore_name;
                                    if (!string.IsNullOrEmpty(vm.datastore_name)) datastore = vm.datastore_name;

                                    //start IR, returning the moref to know what VM to attach in netbotz view
                                    vm.vm_ref = GetUEB.StartIR_Vim(uebIp, vm.instance_id, vm.failover_id, _job.profile.host_ref, name, datastore, resourcePool, IRTIMEOUTSEC);
                                    // vm_ref now holds the moref returned by the appliance.
                                    Logger.Information(string.Format("  [{0}] StartIR completed as {1} - VM moref ({2})", vm.name, name, vm.vm_ref));
                                    break;

                                case ServerType.hyperv:

                                    //get datastore, by default c:\
                                    string ds = _job.profile.datastore_name;
                                    // Datastore precedence is vm.datastore_name, then the
                                    // profile's value, then C:\. For example, an empty profile
                                    // value and an empty VM value give C:\, while a VM value of
                                    // D:\VMs wins over both. On a test the test network name is
                                    // passed, otherwise the recovery network name.
                                    if (string.IsNullOrEmpty(ds)) ds = @"C:\";
                                    if (!string.IsNullOrEmpty(vm.datastore_name)) ds = vm.datastore_name;

                                    //start IR in HV
                                    vm.vm_ref = GetUEB.StartIR_Hv(uebIp, vm.instance_id, vm.failover_id, _job.profile.server.Name, name,
                                        ds, isTest ? _job.profile.test_network_name : _job.profile.recovery_network_name, IRTIMEOUTSEC);

                                    // On Hyper-V, vm_ref holds the UUID returned by StartIR_Hv.
                                    Logger.Information(string.Format("  [{0}] StartIR completed as {1} - VM UUID ({2})", vm.name, name, vm.vm_ref));
                                    break;
                            };
                        }
                        else if (vm.vm_type == VirtualMachineType.wir)
                        {
                            // On a real run, a WIR VM that already has a failover_id is not
                            // restarted. Its node becomes Cancelled, which counts toward the
                            // all-cancelled case in the final result.
                            if (!isTest && !string.IsNullOrEmpty(vm.failover_id))
                            {
                                vmNode.Result = JobResult.Cancelled;
                                return vmNode.Result;
                            }

                            //Always Start WIR from latest backup
                            IList<UEBWIRBackup> wirCandidates = GetUEB.GetLastWIRBackups(vm.instance_id);

                            // A null history throws. An empty list passes this check: failover_id
                            // and last_rp then stay unchanged and Start_WIR still runs.
                            if (wirCandidates == null)
                                throw new Exception(string.Format("  [{0}] WIR client does not have any backup history or is not in idle state", vm.name));

                            //The backup to select is the one with the higher Id
                            UEBWIRBackup lastWirBackup = wirCandidates.OrderByDescending(o => o.Id).FirstOrDefault();

                            if (lastWirBackup != null)
                            {
                                // Date and Time are joined with a space and parsed with the
                                // invariant culture. A string that does not parse throws
                                // FormatException, which fails this VM.
                                vm.last_rp = DateTime.Parse(String.Format("{0} {1}", lastWirBackup.Date, lastWirBackup.Time), System.Globalization.CultureInfo.InvariantCulture);
                                Logger.Information(string.Format("  [{0}] WIR backup_date: {1} backup_id: {2}", vm.name, vm.last_rp, lastWirBackup.Id));
                                // failover_id becomes the highest backup Id; WIR_RevertToSnapshot
                                // later passes it to RevertToSnapshot.
                                vm.failover_id = lastWirBackup.Id.ToString();
                            }

                            //Start WIR in client
                            string irPath = GetUEB.Start_WIR(vm.instance_id, IRTIMEOUTSEC);

                            //When is a ireftype=lun, the moref returned is not in the path but it's the datastore (NFS or vmfs), so we need to lookup in vcenter the guest id.
                            switch ((ServerType)_job.profile.server.ServerType)
                            {
                                // VMware resolves the moref from irPath by guest id.
                                case ServerType.vmware:
                                    //Search VM moref by guestId vim studio.
                                    vm.vm_ref = GetVMware.GetVmMorefByGuidId(vm.name, irPath);
                                    break;
                                case ServerType.hyperv:
                                    // Hyper-V keeps the returned path itself as vm_ref.
                                    vm.vm_ref = irPath;
                                    break;
                            };

                            Logger.Information(string.Format("  [{0}] WIR is in audit mode", vm.name));
                        }
                        else if (vm.vm_type == VirtualMachineType.replica)
                        {
                            // recoveryPoint stays null unless a snap_id is found, and replicaId is
                            // taken from the replica looked up below.
                            string recoveryPoint = null;
                            int replicaId = 0;

                            //UEB.GET: vRSA/replicas/<instance_id>
                            UebReplica replica = GetUEB.GetReplicaFromInstanceId(vm.instance_id);

                            if (replica == null)
                                throw new Exception(string.Format("  [{0}] Cant find replica, it may have been deleted from appliance.", vm.name));

                            // Only the exact, case-sensitive state "idle" proceeds; any other
                            // state fails this VM.
                            if (replica.current_state != "idle")
                                throw new Exception(string.Format("  [{0}] Replica found but state should be idle, cant continue in current state: {1}", vm.name, replica.current_state));

                            replicaId = replica.replica_id;

                            //Start Replica Audit
                            if (isTest || (!isTest && string.IsNullOrEmpty(vm.failover_id)))
                            {
                                //UEB.GET: vRSA/replicas/<replica_id>/recovery_points
                                UebReplicaRecoveryPoint lastReplica = GetUEB.GetLastReplica(replica.replica_id);

                                // A replica with no recovery points fails this VM.
                                if (lastReplica == null)
                                    throw new Exception(string.Format("  [{0}] Replica found but it doesnt have valid recovery points", vm.name));

                                replicaId = replica.replica_id;
                                // snap_id chooses the point to audit. failover_id stores that
                                // point's backup_id, which the else branch matches on a later real
                                // run.
                                recoveryPoint = lastReplica.snap_id;

                                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                // timestamp is Unix seconds, counted from the 1970 epoch in UTC and
                                // kept in local time. For example, "86400" gives 1970-01-02 00:00 UTC.
                                // int.Parse throws on a non-numeric value, which fails this VM.
                                vm.last_rp = epoch.AddSeconds(int.Parse(lastReplica.timestamp)).ToLocalTime();
                                vm.failover_id = lastReplica.backup_id.ToString();
                            }
                            else
                            {
                                // On a repeated real failover, the recovery point whose backup id is
                                // the stored failover_id is audited again.
                                recoveryPoint = GetUEB.GetReplicaRecoveryPoints(replicaId)?.FirstOrDefault(p => p.backup_id.ToString() == vm.failover_id)?.snap_id;
                            }

                            // In the else branch, a null list or no point whose backup_id text
                            // equals failover_id gives null here. For example, failover_id "42"
                            // with points 40 and 41 ends this VM with this exception.
                            if (recoveryPoint == null)
                                throw new Exception(string.Format("  [{0}] Invalid recovery point to start audit (replica_snap=null)", vm.name));

                            //UEB.PUT: vRSA/replicas/<replica_id>/start_audit
                            string irPath = GetUEB.StartReplicaAudit(replicaId, recoveryPoint, IRTIMEOUTSEC);

                            // irPath is an instance UUID; VMware turns it into a moref, while
                            // Hyper-V stores it as it is.
                            switch ((ServerType)_job.profile.server.ServerType)
                            {
                                case ServerType.vmware:
                                    //search MoRef by instanceUUID in vcenter: ex: vm-4015
                                    vm.vm_ref = GetVMware.GetVmMorefByInstanceUuid(vm.name, irPath);
                                    break;
                                case ServerType.hyperv:
                                    // ex C9B55642-E943-428A-BA61-0556E74478A2
                                    vm.vm_ref = irPath; 
                                    break;
                            }
                        }

                        // is_failover is set only on real runs, and only for VMs that reach this
                        // line. The cancelled WIR path returns before it.
                        if (!isTest)
                            vm.is_failover = true;

                        // Exceptions thrown above do not reach this line; the VM's node records
                        // the failure instead.
                        return JobResult.Success;
                    }, maxParallelSteps: null, continueIfError: true, trows: false, vm: vm);

                }, TaskCreationOptions.LongRunning)), 1);

                // For example, three VMs with one Success and two failures give true, and two
                // cancelled WIR VMs also give true. With no VMs, All over the empty SubSteps is
                // true as well.
                return node.SubSteps.Any(a => a.Result == JobResult.Success)
                    || node.SubSteps.All(a => a.Result == JobResult.Cancelled);
            }
        }

        /// <summary>
        /// Stop IR outside a test (the step lists are expression trees, which take no optional
        /// arguments).
        /// </summary>
        public bool StopIR(bool ignore_wir, bool deleteVM)
        {
            // Passes isTest = false, so real-run WIR VMs that have a failover_id are kept running.
            return StopIR(ignore_wir, deleteVM, false);
        }

        /// <summary>
        /// Phase 9: Stop IR and cleanup
        /// </summary>
        public bool StopIR(bool ignore_wir, bool deleteVM, bool isTest)
        {
            // Stops recovery for each VM in its own task under pnode; the step succeeds only when
            // pnode.Result is Success.
            using (var l = new BoxLogger("StopIR"))
            {
                var pnode = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.Ueb_StopIR, "");

                Common.ParallelExecutions(pnode, _job.vms.Select(vm => new Task<JobResult>(() =>
                {
                    var node = SessionManager.GetInstance().CreateNode(pnode, JobStepAction.Vm, vm.name, JobResult.Unknown);
                    return Common.ControlExecution(node, () =>
                    {
                        //ignore is we have to uninstall wir after
                        if (ignore_wir && vm.vm_type == VirtualMachineType.wir)
                            return JobResult.Cancelled;

                        //dont stop the client if we are in a real, is the applience on by who requested before.
                        if (vm.vm_type == VirtualMachineType.wir && !string.IsNullOrEmpty(vm.failover_id) && !isTest)
                            return JobResult.Cancelled;

                        // VMware passes "vm_ir" and Hyper-V passes "hv_ir". Any other server type
                        // calls nothing and still reports Success.
                        switch ((ServerType)_job.profile.server.ServerType)
                        {
                            case ServerType.vmware:
                                // vm_type is cast to short for the appliance call, and deleteVM is
                                // passed through unchanged.
                                GetUEB.StopIR(vm.instance_id, (short)vm.vm_type, deleteVM, "vm_ir", IRTIMEOUTSEC);
                                break;
                            case ServerType.hyperv:
                                GetUEB.StopIR(vm.instance_id, (short)vm.vm_type, deleteVM, "hv_ir", IRTIMEOUTSEC);
                                break;
                        }

                        return JobResult.Success;
                    }, maxParallelSteps: null, continueIfError: true, trows: false, vm: null);
                }, TaskCreationOptions.LongRunning)));


                return pnode.Result == JobResult.Success;
            }
        }

        /// <summary>
        /// VMware: Create VM temporal snapshot.
        /// </summary>
        public bool WIR_CreateVMSnapshot()
        {
            //Check if there are WIR vms
            if (!_job.vms.Any(w => w.vm_type == VirtualMachineType.wir))
                return true;

            // Returns true before this point without creating any node when the job has no WIR
            // VMs.
            using (var l = new BoxLogger("CreateVMSnapshot"))
            {
                var step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.Phase_Prepare_WIR_VMSnapshotAdd, "");

                // Only WIR VMs that are not powered off and have a last_rp get a task, so
                // last_rp.Value below cannot be null.
                Common.ParallelExecutions(step, _job.vms
                    .Where(w => w.vm_type == VirtualMachineType.wir && w.vm_state != VirtualMachineState.Poweroff && w.last_rp != null)
                    .Select(vm => new Task<JobResult>(() =>
                {
                    var node = SessionManager.GetInstance().CreateNode(step, JobStepAction.Vm, vm.name, JobResult.Unknown);
                    return Common.ControlExecution(node, () =>
                    {
                        // Builds the text handed to CreateVMSnapshot. It holds the recovery
                        // point's default date text, its ToUnixTime value and the numeric
                        // vm_state, each in quotes.
                        string to_match = string.Format("backup_date:\"{0}\",epoch_backup_date:\"{1}\",vm_status:\"{2}\"",
                            vm.last_rp.Value, vm.last_rp.Value.ToUnixTime(), (short)vm.vm_state);

                        switch ((ServerType)_job.profile.server.ServerType)
                        {
                            case ServerType.vmware:
                                // max_recovery_point is cast to int. Hyper-V does nothing and
                                // still reports Success.
                                GetVMware.CreateVMSnapshot(vm.vm_ref, vm.name, to_match, (int)vm.max_recovery_point);
                                break;
                            case ServerType.hyperv:
                                break;
                        }

                        return JobResult.Success;
                    }, maxParallelSteps: null, continueIfError: true, trows: false, vm: null);
                }, TaskCreationOptions.LongRunning)));

                return step.Result == JobResult.Success;
            }
        }

        /// <summary>
        /// VMware: Revert to newest VM snapshot.
        /// </summary>
        public bool WIR_RevertToSnapshot()
        {
            //Check if there are WIR vms
            if (!_job.vms.Any(w => w.vm_type == VirtualMachineType.wir))
                return true;

            // Returns true before this point when there are no WIR VMs.
            using (var l = new BoxLogger("RevertToSnapshot"))
            {
                var step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.Phase_Prepare_WIR_VMSnapshotRestore, "");

                // Unlike the snapshot-creation step, this filter does not require last_rp.
                Common.ParallelExecutions(step, _job.vms
                    .Where(w => w.vm_type == VirtualMachineType.wir && w.vm_state != VirtualMachineState.Poweroff)
                    .Select(vm => new Task<JobResult>(() =>
                {
                    var node = SessionManager.GetInstance().CreateNode(step, JobStepAction.Vm, vm.name, JobResult.Unknown);
                    return Common.ControlExecution(node, () =>
                    {
                        // VMs without a failover_id, such as those StartIR never reached, are
                        // Cancelled.
                        if (string.IsNullOrEmpty(vm.failover_id))
                            return JobResult.Cancelled;

                        switch ((ServerType)_job.profile.server.ServerType)
                        {
                            case ServerType.vmware:
                                // vm_ref is refreshed through GetVmRef, then a temporary snapshot
                                // is created before the revert. RevertToSnapshot receives
                                // failover_id, the backup id recorded by StartIR.
                                vm.vm_ref = GetVmRef(vm, _job.profile.server.ServerType);
                                GetVMware.CreateTempSnapshot(vm.vm_ref, vm.name);
                                GetVMware.RevertToSnapshot(vm.vm_ref, vm.name, vm.failover_id);
                                vm.is_failover = true;
                                break;
                            case ServerType.hyperv:
                                // On Hyper-V the VM is only marked as failed over; no host call is
                                // made.
                                vm.is_failover = true;
                                break;
                        }

                        return JobResult.Success;
                    }, maxParallelSteps: null, continueIfError: true, trows: false, vm: null);
                }, TaskCreationOptions.LongRunning)));

                return step.Result == JobResult.Success;
            }
        }

        /// <summary>
        /// Takes every running WIR VM that has a failover_id back to WinPE on VMware. It returns
        /// true at once when the job has no WIR VMs.
        /// </summary>
        public bool WIR_BackToWinPE()
        {
            //Check if there are WIR vms to finish.
            if (!_job.vms.Any(w => w.vm_type == VirtualMachineType.wir))
                return true;

            using (var l = new BoxLogger("BackToWinPE"))
            {
                // Uses the same JobStepAction as WIR_RevertToSnapshot.
                var step = SessionManager.GetInstance().CreateNodeOnRoot(JobStepAction.Phase_Prepare_WIR_VMSnapshotRestore, "");

                Common.ParallelExecutions(step, _job.vms
                    .Where(w => w.vm_type == VirtualMachineType.wir && w.vm_state != VirtualMachineState.Poweroff)
                    .Select(vm => new Task<JobResult>(() =>
                {
                    var node = SessionManager.GetInstance().CreateNode(step, JobStepAction.Vm, vm.name, JobResult.Unknown);
                    return Common.ControlExecution(node, () =>
                    {
                        if (string.IsNullOrEmpty(vm.failover_id))
                            return JobResult.Cancelled;

                        // vm_ref is resolved for both server types, but only the VMware case uses
                        // it.
                        vm.vm_ref = GetVmRef(vm, _job.profile.server.ServerType);

                        switch ((ServerType)_job.profile.server.ServerType)
                        {
                            case ServerType.vmware:
                                GetVMware.BackToWinPE(vm.vm_ref, vm.name);
                                break;
                            case ServerType.hyperv:
                                break;
                        }

                        return JobResult.Success;
                    }, maxParallelSteps: null, continueIfError: true, trows: false, vm: null);
                }, TaskCreationOptions.LongRunning)));

                return step.Result == JobResult.Success;
            }
        }

        /// <summary>
        /// Returns true without doing any work when the job has no profile or compliance is
        /// disabled. Otherwise it runs one VM at a time, logs each call and creates no session
        /// node.
        /// </summary>
        public bool UpdateBackupCertified()
        {
            if (_job.profile == null || !_job.profile.is_compliance_enabled)
                return true;

            Logger.Information("Start (UpdateBackupCertified)");

            bool ret = true;
            foreach (var vm in _job.vms)
            {
                // failover_id is the backup id recorded by StartIR, and vm_state is sent as an
                // int.
                Logger.Information(string.Format("  [{0}] SetBackupCertified(backupid={1},vm_state={2})", vm.name, vm.failover_id, vm.vm_state));
                try
                {
                    // A failure is logged and fails the step; the other VMs are still certified.
                    GetUEB.SetBackupCertified(vm.failover_id, (int)vm.vm_state);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    // Any failing VM makes the result false, even when the others succeed.
                    ret = false;
                }
            }

            Logger.Information("Stop (UpdateBackupCertified)");

            return ret;
        }
    }
}

/*
 * Each public step returns true only when its node in the SessionManager tree ends Success. Per-VM
 * steps go through ForEachVm, which runs one task per VM at once under a step node. Single calls
 * to rdrd or the post script go through Run. Neither path cancels the job on failure, so later
 * steps still run. VMs share vm_state across steps: a failed power-on sets Poweroff, and the steps
 * that pass a skip message then mark that VM Cancelled instead of acting on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using rdrjob.Rdrd;
using rdrjob.Resources;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.hyperv;
using zenmerio.rdr.ueb;
using zenmerio.rdr.vmware;

namespace rdrjob.Management
{
    /// <summary>
    /// The steps that every operation shares: the VMs' network, power, storage and commit in the
    /// hypervisor, the RPO rules, and the job's compliance, status and post script in rdrd.
    /// vm_state records what a VM reached in this run: Poweroff means it failed or never started.
    /// </summary>
    internal class BaseOperations
    {
        protected readonly job _job;

        public BaseOperations(job job)
        {
            _job = job;
        }

        protected UebWrapper GetUEB
        {
            get { return Program.GetUEB; }
        }

        protected VMwareWrapper GetVMware
        {
            // Each read builds a new wrapper from the profile's server address and credentials;
            // nothing is kept between calls, so one step may build one per VM.
            get { return new VMwareWrapper(_job.profile.server.Ip, _job.profile.server.Username, _job.profile.server.Password); }
        }

        protected HyperVWrapper GetHyperV
        {
            get { return new HyperVWrapper(_job.profile.server.Ip, _job.profile.server.Username, _job.profile.server.Password); }
        }

        /// <summary>
        /// Looks the VM up by its name in the hypervisor.
        /// </summary>
        protected string GetVmRef(VMDto vm, ServerType serverType)
        {
            string vmRef = null;
            switch (serverType)
            {
                case ServerType.VMware:
                    vmRef = GetVMware.GetVmMorefByName(vm.name);
                    break;
                case ServerType.HyperV:
                    vmRef = GetHyperV.GetVmIdByName(vm.name);
                    break;
            }
            // A server type other than VMware or HyperV leaves vmRef null, so it throws here just
            // as a VM the hypervisor has no id for does.
            if (string.IsNullOrEmpty(vmRef))
                throw new RDRException(string.Format(Messages.exceptionVMEmptyId, vm.name));
            return vmRef;
        }

        public bool ReconfigureResources(bool useTestNetwork)
        {
            // The test network is for isolated runs; otherwise VMs join the recovery network named
            // in the profile.
            string network = useTestNetwork ? _job.profile.test_network_name : _job.profile.recovery_network_name;
            // The skip message makes VMs already Poweroff show Cancelled. With an unmatched server
            // type the switch does nothing and the VM still counts as Success.
            return ForEachVm(JobStepAction.ReconfigureResources, _job.vms, vm =>
            {
                switch (_job.profile.server.ServerType)
                {
                    case ServerType.VMware:
                        GetVMware.ConnectNetwork(vm.vm_ref, vm.name, network);
                        break;
                    case ServerType.HyperV:
                        GetHyperV.ConnectNetwork(vm.vm_ref, vm.name, network);
                        break;
                }
                return JobResult.Success;
            }, Messages.infoReconfigureNetworkPreviousError);
        }

        public bool PowerOn()
        {
            // failureLeavesPoweroff hands the VM to ControlExecution, so a power-on that throws
            // sets it Poweroff and later skipping steps leave it alone; Poweron is set only after
            // the call returns.
            return ForEachVm(JobStepAction.PowerOn, _job.vms, vm =>
            {
                switch (_job.profile.server.ServerType)
                {
                    case ServerType.VMware:
                        GetVMware.PowerOn(vm.vm_ref, vm.name);
                        break;
                    case ServerType.HyperV:
                        GetHyperV.PowerOn(vm.vm_ref, vm.name);
                        break;
                }
                vm.vm_state = VirtualMachineState.Poweron;
                return JobResult.Success;
            }, Messages.infoVMPowerOnPreviousError, failureLeavesPoweroff: true);
        }

        /// <summary>
        /// vm_state is left as it is: the WIR steps read it afterwards.
        /// </summary>
        public bool PowerOff()
        {
            // Poweroff VMs are filtered out, so they get no node at all; VMs still Unknown are
            // powered off too.
            return ForEachVm(JobStepAction.PowerOff, _job.vms.Where(vm => vm.vm_state != VirtualMachineState.Poweroff), vm =>
            {
                switch (_job.profile.server.ServerType)
                {
                    case ServerType.VMware:
                        GetVMware.PowerOff(vm.vm_ref, vm.name);
                        break;
                    case ServerType.HyperV:
                        GetHyperV.PowerOff(vm.vm_ref, vm.name);
                        break;
                }
                return JobResult.Success;
            });
        }

        public bool DeleteAllVMs()
        {
            // WIR VMs and VMs with no reference get no node. With no VMs left the step still
            // returns true.
            return ForEachVm(JobStepAction.DeleteAllVMs, _job.vms.Where(vm => vm.vm_type != VirtualMachineType.wir && !string.IsNullOrEmpty(vm.vm_ref)), vm =>
            {
                switch (_job.profile.server.ServerType)
                {
                    case ServerType.VMware:
                        GetVMware.DeleteVM(vm.vm_ref, vm.name);
                        break;
                    case ServerType.HyperV:
                        GetHyperV.DeleteVM(vm.vm_ref, vm.name);
                        break;
                }
                return JobResult.Success;
            });
        }

        /// <summary>
        /// Each VM's rpo is the whole minutes since its last recovery point. A VM without one, or
        /// over the profile's rpo when that is set, fails.
        /// </summary>
        public bool CheckRPORules()
        {
            return ForEachVm(JobStepAction.CheckRPORules, _job.vms, vm =>
            {
                // This logs before the null check, so a VM without a recovery point still shows an
                // empty date in the log.
                Logger.Information(string.Format(Messages.infoBackupDate, vm.name, vm.last_rp));
                if (vm.last_rp == null)
                    throw new RDRException(string.Format("  [{0}] has no recovery point", vm.name));

                // The cast truncates: a last_rp 90.5 minutes ago gives rpo 90, which fails against
                // a profile rpo of 60. rpo is stored even when the check then fails.
                vm.rpo = (int)(DateTime.Now - vm.last_rp.Value).TotalMinutes;
                // A profile rpo of 0 or less turns the limit off, so only a missing recovery point
                // can fail.
                if (_job.profile.rpo > 0 && vm.rpo > _job.profile.rpo)
                    throw new RDRException(string.Format("  [{0}] RPO of {1} minutes is over the {2} minutes allowed", vm.name, vm.rpo, _job.profile.rpo));
                return JobResult.Success;
            });
        }

        public bool UpdateCompliance()
        {
            return Run(JobStepAction.UpdateCompliance, () =>
            {
                // Run turns an exception here into an Error node and false, without cancelling the
                // job.
                new RdrWrapper().UpdateJobRxo(_job);
                return JobResult.Success;
            });
        }

        public bool ChangeStatus(JobStatus status)
        {
            return Run(JobStepAction.ChangeStatus, () =>
            {
                new RdrWrapper().UpdateJobStatus(_job.id, status, _job.vms);
                // The local status changes only after rdrd accepted the update; on a throw it
                // keeps the old value.
                _job.status = status;
                return JobResult.Success;
            });
        }

        /// <summary>
        /// Runs the profile's post script, when it has one, with the job id and the operation as
        /// arguments; it succeeds on exit code 0.
        /// </summary>
        public bool PostScript(JobOperationType operation)
        {
            // Without a script the step returns true and adds no node to the tree.
            if (string.IsNullOrEmpty(_job.profile.post_script))
                return true;

            return Run(JobStepAction.PostScript, () =>
            {
                // The enum prints by name, so job 12 with Failover passes "12 Failover".
                var startInfo = new ProcessStartInfo(_job.profile.post_script, string.Format("{0} {1}", _job.id, operation))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // Output is read to the end before waiting, so a child that fills its output
                    // pipe cannot block while this process waits for it to exit.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Logger.Information(string.Format("  {0} exited with {1}: {2}", _job.profile.post_script, process.ExitCode, output));
                    // A start failure, such as a missing file, throws and becomes Error through
                    // ControlExecution.
                    return process.ExitCode == 0 ? JobResult.Success : JobResult.Error;
                }
            });
        }

        /// <summary>
        /// Moves each VM but WIR to its own datastore, else the profile's (on Hyper-V C:\ when
        /// neither is set, as StartIR does).
        /// </summary>
        public bool StorageMove()
        {
            return ForEachVm(JobStepAction.StorageMove, _job.vms.Where(vm => vm.vm_type != VirtualMachineType.wir), vm =>
            {
                // Example: a VM with no datastore under a profile whose datastore is "ds1" moves
                // to "ds1". On VMware an empty result is passed as it is.
                string datastore = string.IsNullOrEmpty(vm.datastore_name) ? _job.profile.datastore_name : vm.datastore_name;
                switch (_job.profile.server.ServerType)
                {
                    case ServerType.VMware:
                        GetVMware.MoveStorage(vm.vm_ref, vm.name, datastore);
                        break;
                    case ServerType.HyperV:
                        GetHyperV.MoveStorage(vm.vm_ref, vm.name, string.IsNullOrEmpty(datastore) ? @"C:\" : datastore);
                        break;
                }
                return JobResult.Success;
            }, Messages.infoVMStorageMovePreviousError);
        }

        /// <summary>
        /// Makes each failed-over VM permanent; on VMware a WIR VM drops the temp snapshot that
        /// WIR_RevertToSnapshot took.
        /// </summary>
        public bool CommitVMs()
        {
            return ForEachVm(JobStepAction.CommitVMs, _job.vms, vm =>
            {
                switch (_job.profile.server.ServerType)
                {
                    case ServerType.VMware:
                        // A WIR VM keeps its disks; only the temp snapshot goes.
                        if (vm.vm_type == VirtualMachineType.wir)
                            GetVMware.RemoveTempSnapshot(vm.vm_ref, vm.name);
                        else
                            GetVMware.CommitVM(vm.vm_ref, vm.name);
                        break;
                    case ServerType.HyperV:
                        GetHyperV.CommitVM(vm.vm_ref, vm.name);
                        break;
                }
                // is_failover is cleared only after the commit returns; a throw leaves it true.
                // Without a skip message, Poweroff VMs are committed as well.
                vm.is_failover = false;
                return JobResult.Success;
            });
        }

        /// <summary>
        /// One node on the root for the step and a child node per VM. With a skip message, a VM
        /// that is Poweroff is not touched and shows Cancelled.
        /// </summary>
        private bool ForEachVm(JobStepAction action, IEnumerable<VMDto> vms, Func<VMDto, JobResult> work, string skipMessage = null, bool failureLeavesPoweroff = false)
        {
            using (var l = new BoxLogger(action.ToString()))
            {
                // The step node exists before any task runs. Each task adds its own child under
                // the lock in CreateNode, so children appear in the order tasks start.
                var step = SessionManager.GetInstance().CreateNodeOnRoot(action, "");

                // The tasks are created unstarted because ParallelExecutions starts them. With no
                // limit, it starts all of them at once.
                Common.ParallelExecutions(step, vms.Select(vm => new Task<JobResult>(() =>
                {
                    var node = SessionManager.GetInstance().CreateNode(step, JobStepAction.Vm, vm.name, JobResult.Unknown);
                    return Common.ControlExecution(node, () =>
                    {
                        // The skip check runs inside the task, so it sees vm_state as earlier
                        // steps left it.
                        if (skipMessage != null && vm.vm_state == VirtualMachineState.Poweroff)
                        {
                            node.Description = string.Format(skipMessage, vm.name);
                            Logger.Information(node.Description);
                            return JobResult.Cancelled;
                        }
                        return work(vm);
                    }, maxParallelSteps: null, continueIfError: true, trows: false, vm: failureLeavesPoweroff ? vm : null);
                }, TaskCreationOptions.LongRunning)));

                // Cancelled children do not count as errors. A step where every VM was skipped, or
                // with no VMs, still returns true.
                return step.Result == JobResult.Success;
            }
        }

        private bool Run(JobStepAction action, Func<JobResult> work)
        {
            using (var l = new BoxLogger(action.ToString()))
            {
                var node = SessionManager.GetInstance().CreateNodeOnRoot(action, "");
                // continueIfError keeps a failure from cancelling the job; only this step's result
                // is false.
                return Common.ControlExecution(node, work, maxParallelSteps: null, continueIfError: true) == JobResult.Success;
            }
        }
    }
}

// Stand-in for the zenmerio.rdr.domain library: the job, profile, session and VM records that rdrd
// serves, and their enums.
using System;
using System.Collections.Generic;

namespace zenmerio.rdr.domain.models
{
    public enum JobResult { Unknown, Ok, Success, Warning, Error, Cancelled }

    public enum JobStepAction
    {
        none, UpdateJob, Vm, Ueb_StartIR, Ueb_StopIR, Phase_Prepare_WIR_VMSnapshotAdd, Phase_Prepare_WIR_VMSnapshotRestore,
        ReconfigureResources, PowerOn, PowerOff, DeleteAllVMs, CheckRPORules, UpdateCompliance, ChangeStatus, PostScript,
        StorageMove, CommitVMs
    }

    public enum JobOperationType { Test, Failover, InstantLab, DiscardFailover, CommitFailover }

    public enum JobStatus { Ready, Failover, InstantLab }

    public enum JobType { UEB, SAN }

    public enum VirtualMachineType { system, wir, replica }

    public enum VirtualMachineState { Unknown, Poweron, Poweroff }

    public class job
    {
        public int id { get; set; }
        public string name { get; set; }
        public JobStatus status { get; set; }
        public JobType JobType { get; set; }
        public string suffix_name { get; set; }
        public job_profile profile { get; set; }
        public List<dtos.VMDto> vms { get; set; }
    }

    public class job_ueb : job { }

    public class job_san : job { }

    public class job_profile
    {
        public int server_id { get; set; }
        public dtos.ServerDto server { get; set; }
        public int appliance_network { get; set; }
        public string host_ref { get; set; }
        public string resource_pool_ref { get; set; }
        public string datastore_name { get; set; }
        public string test_network_name { get; set; }
        public string recovery_network_name { get; set; }
        public bool is_compliance_enabled { get; set; }
        public int rpo { get; set; }
        public string post_script { get; set; }
    }

    public class job_session
    {
        public int id { get; set; }
        public int job_id { get; set; }
        public DateTime start_time { get; set; }
        public DateTime? end_time { get; set; }
        public JobResult result { get; set; }
        public JobOperationType operation { get; set; }
        public string debug_trace { get; set; }
        public dtos.ServerType server_type { get; set; }
    }
}

namespace zenmerio.rdr.domain.dtos
{
    using zenmerio.rdr.domain.models;

    public enum ServerType { Unknown, VMware, HyperV }

    public class ServerDto
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public ServerType ServerType { get; set; }
    }

    public class VMDto
    {
        public string name { get; set; }
        public int instance_id { get; set; }
        public VirtualMachineType vm_type { get; set; }
        public VirtualMachineState vm_state { get; set; }
        public string vm_ref { get; set; }
        public string failover_id { get; set; }
        public DateTime? last_rp { get; set; }
        public bool is_failover { get; set; }
        public string resource_pool_ref { get; set; }
        public string datastore_name { get; set; }
        public int max_recovery_point { get; set; }
        public int? rpo { get; set; }
    }
}

namespace zenmerio.rdr.domain.dtos.New
{
    /// <summary>The same numbers as zenmerio.rdr.domain.dtos.ServerType.</summary>
    public enum ServerType { unknown, vmware, hyperv }
}

// Stand-in for the backup appliance (UEB) and its client library. It has no appliance behind it:
// its records are read from ueb.json in the working folder (clients and their VMware credential
// by server id, networks, backups and WIR backups by instance id, replicas by instance id and
// their recovery points by replica id). Look-ups answer from that data; actions refuse what the
// data does not hold, log one line and answer a reference made from their arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.ueb.dtos;

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBClient
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public ServerType ServerType { get; set; }
    }

    public class UEBVmwareCredential
    {
        public string address { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }

    public class UEBNetwork
    {
        public int Id { get; set; }
        public string Ip { get; set; }
    }

    public class UebLastBackup
    {
        public int backup_id { get; set; }
        public DateTime start_time_string { get; set; }
    }

    public class UEBWIRBackup
    {
        public int Id { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
    }

    public class UebReplica
    {
        public int replica_id { get; set; }
        public string current_state { get; set; }
    }

    public class UebReplicaRecoveryPoint
    {
        public string snap_id { get; set; }
        public string timestamp { get; set; }
        public int backup_id { get; set; }
    }
}

namespace zenmerio.rdr.ueb
{
    public class UebWrapper
    {
        private class Records
        {
            public Dictionary<int, UEBClient> clients = new Dictionary<int, UEBClient>();
            public Dictionary<int, UEBVmwareCredential> vmware_credentials = new Dictionary<int, UEBVmwareCredential>();
            public List<UEBNetwork> networks = new List<UEBNetwork>();
            public Dictionary<int, List<UebLastBackup>> backups = new Dictionary<int, List<UebLastBackup>>();
            public Dictionary<int, List<UEBWIRBackup>> wir_backups = new Dictionary<int, List<UEBWIRBackup>>();
            public Dictionary<int, UebReplica> replicas = new Dictionary<int, UebReplica>();
            public Dictionary<int, List<UebReplicaRecoveryPoint>> recovery_points = new Dictionary<int, List<UebReplicaRecoveryPoint>>();
        }

        private readonly Records _data;

        public UebWrapper()
        {
            _data = JsonConvert.DeserializeObject<Records>(File.ReadAllText("ueb.json"));
        }

        /// <summary>
        /// Host, port, user and password are ignored in this stub, so every instance reads the same
        /// ueb.json.
        /// </summary>
        public UebWrapper(string host, int port, string user, string password) : this() { }

        private static T Find<T>(Dictionary<int, T> records, int key)
        {
            T found;
            return records.TryGetValue(key, out found) ? found : default(T);
        }

        private static string Act(bool known, string what, string reference)
        {
            if (!known) throw new RDRException("UEB: " + what + " is not on this appliance");
            Logger.Information("  UEB: " + what + " -> " + reference);
            return reference;
        }

        public UEBClient GetClient(int serverId) { return Find(_data.clients, serverId); }

        public UEBVmwareCredential GetVMwareCredentials(int serverId) { return Find(_data.vmware_credentials, serverId); }

        public List<UEBNetwork> GetUEBNetworks() { return _data.networks; }

        public UebLastBackup GetLastVMBackup(int instanceId)
        {
            return Find(_data.backups, instanceId)?.OrderBy(b => b.start_time_string).LastOrDefault();
        }

        public IList<UEBWIRBackup> GetLastWIRBackups(int instanceId) { return Find(_data.wir_backups, instanceId); }

        public UebReplica GetReplicaFromInstanceId(int instanceId) { return Find(_data.replicas, instanceId); }

        public UebReplicaRecoveryPoint GetLastReplica(int replicaId) { return Find(_data.recovery_points, replicaId)?.LastOrDefault(); }

        public List<UebReplicaRecoveryPoint> GetReplicaRecoveryPoints(int replicaId) { return Find(_data.recovery_points, replicaId); }

        private bool HasBackup(int instanceId, string backupId)
        {
            return Find(_data.backups, instanceId)?.Any(b => b.backup_id.ToString() == backupId) == true;
        }

        public string StartIR_Vim(string uebIp, int instanceId, string backupId, string hostRef, string name, string datastore, string resourcePool, int timeoutSec)
        {
            return Act(HasBackup(instanceId, backupId), string.Format("StartIR_Vim backup {0} of instance {1} on {2}/{3}", backupId, instanceId, hostRef, datastore), "vm-" + name);
        }

        public string StartIR_Hv(string uebIp, int instanceId, string backupId, string server, string name, string datastore, string network, int timeoutSec)
        {
            return Act(HasBackup(instanceId, backupId), string.Format("StartIR_Hv backup {0} of instance {1} on {2} {3}", backupId, instanceId, server, datastore), "hv-" + name);
        }

        public string Start_WIR(int instanceId, int timeoutSec)
        {
            return Act(_data.wir_backups.ContainsKey(instanceId), "Start_WIR instance " + instanceId, "/wir/" + instanceId);
        }

        public string StartReplicaAudit(int replicaId, string recoveryPoint, int timeoutSec)
        {
            return Act(GetReplicaRecoveryPoints(replicaId)?.Any(p => p.snap_id == recoveryPoint) == true, "StartReplicaAudit replica " + replicaId, "/replica/" + replicaId + "/" + recoveryPoint);
        }

        public void StopIR(int instanceId, short vmType, bool deleteVM, string irType, int timeoutSec)
        {
            bool known = _data.backups.ContainsKey(instanceId) || _data.wir_backups.ContainsKey(instanceId) || _data.replicas.ContainsKey(instanceId);
            Act(known, string.Format("StopIR {0} instance {1} delete={2}", irType, instanceId, deleteVM), "stopped");
        }

        public void SetBackupCertified(string backupId, int vmState)
        {
            bool known = _data.backups.Values.SelectMany(b => b).Any(b => b.backup_id.ToString() == backupId)
                || _data.wir_backups.Values.SelectMany(b => b).Any(b => b.Id.ToString() == backupId)
                || _data.recovery_points.Values.SelectMany(p => p).Any(p => p.backup_id.ToString() == backupId);
            Act(known, "SetBackupCertified backup " + backupId, "vm_state " + vmState);
        }
    }
}

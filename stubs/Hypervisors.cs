// Stand-ins for vCenter (zenmerio.rdr.vmware) and a Hyper-V host (zenmerio.rdr.hyperv). There is no
// hypervisor and no inventory here: a connection needs an address and a user, each action refuses
// an empty VM reference and logs one line, and a look-up answers a reference made from the name
// (the same one the UEB stand-in answers when it starts a VM of that name).
using zenmerio.rdr.common;

namespace zenmerio.rdr.common
{
    public abstract class HypervisorStandIn
    {
        private readonly string _kind;

        protected HypervisorStandIn(string kind, string address, string user)
        {
            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(user))
                throw new RDRException(kind + ": no address or user to connect with");
            _kind = kind + " " + address;
        }

        protected void Act(string vmRef, string vmName, string what)
        {
            if (string.IsNullOrEmpty(vmRef))
                throw new RDRException(string.Format("{0}: [{1}] has no VM reference to {2}", _kind, vmName, what));
            Logger.Information(string.Format("  {0}: [{1}] {2} {3}", _kind, vmName, what, vmRef));
        }

        public void ConnectNetwork(string vmRef, string vmName, string network) { Act(vmRef, vmName, "connect to network " + network); }

        public void PowerOn(string vmRef, string vmName) { Act(vmRef, vmName, "power on"); }

        public void PowerOff(string vmRef, string vmName) { Act(vmRef, vmName, "power off"); }

        public void DeleteVM(string vmRef, string vmName) { Act(vmRef, vmName, "delete"); }

        public void MoveStorage(string vmRef, string vmName, string datastore) { Act(vmRef, vmName, "move storage to " + datastore); }

        public void CommitVM(string vmRef, string vmName) { Act(vmRef, vmName, "commit"); }
    }
}

namespace zenmerio.rdr.vmware
{
    public class VMwareWrapper : HypervisorStandIn
    {
        public VMwareWrapper(string address, string user, string password) : base("vCenter", address, user) { }

        public string GetVmMorefByName(string vmName) { return "vm-" + vmName; }

        public string GetVmMorefByGuidId(string vmName, string irPath) { return GetVmMorefByName(vmName); }

        public string GetVmMorefByInstanceUuid(string vmName, string irPath) { return GetVmMorefByName(vmName); }

        public void CreateVMSnapshot(string vmRef, string vmName, string description, int maxSnapshots) { Act(vmRef, vmName, "snapshot " + description); }

        public void CreateTempSnapshot(string vmRef, string vmName) { Act(vmRef, vmName, "temp snapshot"); }

        public void RemoveTempSnapshot(string vmRef, string vmName) { Act(vmRef, vmName, "remove temp snapshot"); }

        public void RevertToSnapshot(string vmRef, string vmName, string backupId) { Act(vmRef, vmName, "revert to snapshot of backup " + backupId); }

        public void BackToWinPE(string vmRef, string vmName) { Act(vmRef, vmName, "back to WinPE"); }
    }
}

namespace zenmerio.rdr.hyperv
{
    public class HyperVWrapper : HypervisorStandIn
    {
        public HyperVWrapper(string address, string user, string password) : base("Hyper-V", address, user) { }

        public string GetVmIdByName(string vmName) { return "hv-" + vmName; }
    }
}

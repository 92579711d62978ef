/*
 * Bundles one job with a typed view of it as job_san and a storage-registration step that calls
 * nothing and always reports success.
 */
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos.New;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.ueb.dtos;
using zenmerio.rdr.ueb;
using Newtonsoft.Json;
using zenmerio.rdr.domain;
using zenmerio.rdr.vmware;

namespace rdrjob.Management
{
    internal class San_Operations : BaseOperations
    {
        private job_san _jobSan { get { return this._job as job_san; } }

        public San_Operations(job job)
            : base(job)
        { }

        public bool RegisterStorages()
        {
            return true;
        }
    }
}

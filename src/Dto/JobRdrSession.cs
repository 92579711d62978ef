/*
 * Plain data record for one job run, holding its identity, timing, result and current step detail;
 * end_time is nullable so a run without an end time can be represented.
 */
using System;

namespace rdrjob.Dto
{
    public class JobRdrSession
    {
        public int id { get; set; }
        public int job_id { get; set; }
        public string job_name { get; set; }
        public DateTime start_time { get; set; }
        public DateTime? end_time { get; set; }
        public string result { get; set; }
        public Management.JobStep detail { get; set; }
        public string debug_trace { get; set; }
        public string operation { get; set; }
        public string asset_tag { get; set; }
    }
}

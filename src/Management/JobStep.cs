using System;
using System.Collections.Generic;
using System.Linq;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;

namespace rdrjob.Management
{
    /// <summary>
    /// This defines a single step of a job. A job is broken up into multiple steps. 
    /// </summary>
    [Serializable]
    public class JobStep
    {
        /// <summary>
        /// Defaults give a step with no action and an unknown result, stamped as started at
        /// construction time rather than when work begins.
        /// </summary>
        public JobStep()
        {
            StepAction = JobStepAction.none;
            Result = JobResult.Unknown;
            // Local time is used here and in EndTask, so StartTime and EndTime compare in the same
            // clock.
            StartTime = DateTime.Now;
            Name = string.Empty;
            Description = string.Empty;
            // SubSteps is never null after construction, so callers can add to it without a null
            // check.
            SubSteps = new List<JobStep>();
        }

        public JobStep(string name, JobStepAction stepAction, JobResult taskResult)
        {
            StepAction = stepAction;
            Result = taskResult;
            StartTime = DateTime.Now;
            Name = name;
            Description = string.Empty;
            SubSteps = new List<JobStep>();
        }

        #region properties
        /// <summary>
        /// This is the action for this step, snapshot, transfer ect..
        /// </summary>
        public JobStepAction StepAction { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The result of the step 
        /// </summary>
        public JobResult Result { get; set; }

        /// <summary>
        /// The progress of the job, from 0 to 100  
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// Time step started
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Time step ended
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Description of the step, should be a status message
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Sub steps 
        /// </summary>
        public List<JobStep> SubSteps { get; set; }
        #endregion

        /// <summary>
        /// End task.
        /// </summary>
        public void EndTask()
        {
            // EndTime stays null until this runs, which marks a step still in progress.
            EndTime = DateTime.Now;
            // Progress is forced to 100 whatever the Result, so a failed step also reads as
            // complete.
            Progress = 100;
        }


    }
}

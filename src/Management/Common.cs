using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;

namespace rdrjob.Management
{
    internal static class Common
    {
        /// <summary>
        /// Runs the action for the node and keeps its result. A failure marks the node Error with
        /// its message, leaves the VM (when given) Poweroff so later phases skip it, and cancels
        /// the job unless continueIfError.
        /// </summary>
        public static JobResult ControlExecution(JobStep node, Func<JobResult> action, int? maxParallelSteps = null, bool continueIfError = false, bool trows = false, VMDto vm = null)
        {
            try
            {
                node.Result = action();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                node.Result = JobResult.Error;
                node.Description = e.Message;
                if (vm != null)
                    vm.vm_state = VirtualMachineState.Poweroff;
                if (!continueIfError)
                    Program.CancellationTokenSource.Cancel();
                if (trows)
                    throw;
            }
            finally
            {
                node.EndTask();
            }
            return node.Result;
        }

        /// <summary>
        /// Starts the tasks, at most maxParallel at once, and waits for all. The node is Success
        /// when none failed, Error when all that were not Cancelled failed, Warning otherwise.
        /// </summary>
        public static void ParallelExecutions(JobStep node, IEnumerable<Task<JobResult>> tasks, int? maxParallel = null)
        {
            var all = tasks.ToList();
            int size = Math.Max(1, maxParallel ?? all.Count);
            for (int i = 0; i < all.Count; i += size)
            {
                var batch = all.Skip(i).Take(size).ToArray();
                foreach (var task in batch)
                    task.Start();
                Task.WaitAll(batch);
            }

            var results = all.Select(t => t.Result).ToList();
            if (!results.Contains(JobResult.Error))
                node.Result = JobResult.Success;
            else if (results.All(r => r == JobResult.Error || r == JobResult.Cancelled))
                node.Result = JobResult.Error;
            else
                node.Result = JobResult.Warning;
            node.EndTask();
        }
    }
}

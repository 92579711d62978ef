using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;

namespace rdrjob.Management
{
    /// <summary>
    /// Runs the steps of one job operation in the order they were added, and ends the session
    /// with their outcome.
    /// </summary>
    internal class StepsManager<T> where T : BaseOperations
    {
        private readonly List<Step<T>> _steps = new List<Step<T>>();
        private readonly int _jobId;
        private readonly JobOperationType _operation;
        private readonly T _operations;

        public StepsManager(int jobId, JobOperationType operation, T operations)
        {
            _jobId = jobId;
            _operation = operation;
            _operations = operations;
        }

        /// <summary>
        /// A step with a parent runs only when its parent returned true. An ignoreError step
        /// always runs, and its result does not count for the job.
        /// </summary>
        public Guid AddStep(Expression<Func<T, bool>> command, Guid? parent = null, bool ignoreError = false)
        {
            var step = new Step<T>(command, ignoreError, parent);
            _steps.Add(step);
            return step.Id;
        }

        public void Execute()
        {
            Logger.Information(string.Format("Job {0}: {1} with {2} steps", _jobId, _operation, _steps.Count));
            foreach (var step in _steps)
            {
                Program.CheckPause();
                // A cancelled job is ended by SessionManager.FinishAllOnCancel.
                if (Program.CancellationTokenSource.IsCancellationRequested)
                    return;

                if (!CanRun(step))
                {
                    Logger.Information("Step skipped: " + step.Command);
                    continue;
                }
                try
                {
                    step.Result = step.Command.Compile()(_operations);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    step.Result = false;
                }
                Logger.Information(string.Format("Step {0}: {1}", step.Command, step.Result));
            }
            SessionManager.GetInstance().EndSession(_steps.Where(s => !s.ExecuteAlways).All(s => s.Result == true));
        }

        private bool CanRun(Step<T> step)
        {
            if (step.ExecuteAlways)
                return true;
            if (step.Dependency.HasValue)
                return _steps.First(s => s.Id == step.Dependency.Value).Result == true;
            return !_steps.TakeWhile(s => s != step).Any(s => !s.ExecuteAlways && s.Result == false);
        }
    }
}

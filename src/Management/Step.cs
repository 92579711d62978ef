using System;
using System.Linq.Expressions;

namespace rdrjob.Management
{
    /// <summary>
    /// This is the internal class that defines a step.  
    /// </summary>
    internal class Step<T> where T : BaseOperations
    {
        /// <summary>
        /// The Id of the step.  If there is a dependency in the Job then this Step's Guid must be the dependency in the dependent Step.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// This is the command that needs to be execuated 
        /// </summary>
        public Expression<Func<T, bool>> Command { get; private set; }

        /// <summary>
        /// This will execute the step, no matter its dependency or iresults. 
        /// </summary>
        public bool ExecuteAlways { get; private set; }

        /// <summary>
        /// This is a dependency that must be meet before running
        /// </summary>
        public Guid? Dependency { get; private set; }

        /// <summary>
        /// The result of the step
        /// </summary>
        public bool? Result { get; set; }

        /// <summary>
        /// Step to be executed by the job
        /// </summary>
        public Step(Expression<Func<T, bool>> command, bool executeAlways = false, Guid? dependency = null)
        {
            // Null means the command has not run yet, as distinct from false for a run that
            // failed.
            Result = null;
            // A fresh Guid per instance, so a dependent step can only be built after this one
            // exists to pass its Id.
            Id = Guid.NewGuid();
            ExecuteAlways = executeAlways;
            Command = command;
            // Null means no dependency; the Guid is stored as given and not checked against other
            // steps here.
            Dependency = dependency;
        }
    }
}

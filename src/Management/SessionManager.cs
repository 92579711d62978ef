/*
 * GetInstance always hands out the one instance, so every step writes into one session tree. Init
 * must run first. Until then _jobSession and _rootNode are null, and the members that read them
 * dereference null. EndSession and FinishAllOnCancel both end in Close. Close stamps the root,
 * copies its end time and result into the session, and posts it to rdrd, keeping the id from the
 * reply.
 */
using System.Collections.Generic;
using System.Linq;
using rdrjob.Dto;
using rdrjob.Rdrd;
using rdrjob.Resources;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;

namespace rdrjob.Management
{
    /// <summary>
    /// Keeps the session of the job operation that this process runs, with its tree of steps
    /// under a root node, and reports it to rdrd when it ends. Tasks add nodes in parallel.
    /// </summary>
    internal class SessionManager
    {
        private static readonly SessionManager _instance = new SessionManager();
        /// <summary>
        /// Only the adds to SubSteps and the cancel walk take this lock; root and session fields
        /// are set without it.
        /// </summary>
        private readonly object _lock = new object();

        internal job_session _jobSession;
        internal JobStep _rootNode;

        /// <summary>The id that rdrd gave the session when it was posted.</summary>
        internal int session_id { get { return _jobSession.id; } }

        public static SessionManager GetInstance()
        {
            return _instance;
        }

        public void Init(int jobId, JobOperationType operation)
        {
            _jobSession = new job_session { job_id = jobId, operation = operation, start_time = Program.StartTime, debug_trace = Logger.FilePath };
            _rootNode = new JobStep();
        }

        public JobStep CreateNodeOnRoot(JobStepAction action, string name = "")
        {
            return CreateNode(_rootNode, action, name, JobResult.Unknown);
        }

        public JobStep CreateNode(JobStep parent, JobStepAction action, string name, JobResult result)
        {
            var node = new JobStep(name, action, result);
            // ForEachVm tasks add children to the same step node at once, and List is not safe for
            // parallel adds.
            lock (_lock)
            {
                parent.SubSteps.Add(node);
            }
            return node;
        }

        public void ChangeRootName(string name)
        {
            _rootNode.Name = name;
        }

        public void UpdateServerType(ServerType serverType)
        {
            _jobSession.server_type = serverType;
        }

        public JobResult RootResult
        {
            get { return _rootNode.Result; }
        }

        public void UpdatePauseSession(string message)
        {
            UpdateRootNode(JobResult.Warning, message);
        }

        public void UpdateRootNode(JobResult result, string description)
        {
            _rootNode.Result = result;
            _rootNode.Description = description;
        }

        public void EndSession(bool success)
        {
            // Close replaces any Warning or description result set earlier through UpdateRootNode
            // or UpdatePauseSession, so only Success or Error remains.
            Close(success ? JobResult.Success : JobResult.Error);
            Program.SetJobEnd();
        }

        /// <summary>
        /// Every step still running is marked Cancelled with the message, and so is the session.
        /// </summary>
        public void FinishAllOnCancel(string message)
        {
            lock (_lock)
            {
                // The walk includes the root, whose EndTime is still null here. ToList copies the
                // matches before any node is changed.
                foreach (var node in Nodes(_rootNode).Where(n => n.EndTime == null).ToList())
                {
                    node.Result = JobResult.Cancelled;
                    node.Description = message;
                    node.EndTask();
                }
            }
            Close(JobResult.Cancelled);
        }

        /// <summary>
        /// The live session for the monitor.
        /// </summary>
        public JobRdrSession GetTaskStep()
        {
            // Before Close has posted the session, id is 0, the default of a new job_session.
            return new JobRdrSession
            {
                id = session_id,
                job_id = _jobSession.job_id,
                job_name = _rootNode.Name,
                start_time = _jobSession.start_time,
                end_time = _jobSession.end_time,
                result = _rootNode.Result.ToString(),
                detail = _rootNode,
                debug_trace = _jobSession.debug_trace,
                operation = _jobSession.operation.ToString()
            };
        }

        private static IEnumerable<JobStep> Nodes(JobStep node)
        {
            // Pre-order: a node comes before its children, and the root comes first.
            return new[] { node }.Concat(node.SubSteps.SelectMany(Nodes));
        }

        private void Close(JobResult result)
        {
            _rootNode.Result = result;
            _rootNode.EndTask();
            // The end time comes from the root after EndTask, so session and tree agree.
            _jobSession.end_time = _rootNode.EndTime;
            _jobSession.result = result;
            Logger.Information(string.Format(Messages.infoJobFinish, result));
            _jobSession.id = new RdrWrapper().PostJobSession(_jobSession).id;
        }
    }
}

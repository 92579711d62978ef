using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using zenmerio.rdr.domain.models;

namespace rdrjob.Tests
{
    /// <summary>Reads the step tree of a session as rdrjob wrote it.</summary>
    internal static class Session
    {
        public static List<JToken> Steps(JObject session)
        {
            return session["detail"]["SubSteps"].ToList();
        }

        /// <summary>The actions of the steps on the root, in order, separated by spaces.</summary>
        public static string Actions(JObject session)
        {
            return string.Join(" ", Steps(session).Select(s => s["StepAction"].ToObject<JobStepAction>()));
        }

        public static JToken Step(JObject session, JobStepAction action)
        {
            return Steps(session).Single(s => s["StepAction"].ToObject<JobStepAction>() == action);
        }

        /// <summary>The node of that VM under the step.</summary>
        public static JToken Vm(JObject session, JobStepAction action, string vm)
        {
            return Step(session, action)["SubSteps"].Single(s => (string)s["Name"] == vm);
        }

        public static JobResult Result(JToken node)
        {
            return node["Result"].ToObject<JobResult>();
        }

        public static string Log(JObject session)
        {
            return (string)session["debug_trace"];
        }
    }
}

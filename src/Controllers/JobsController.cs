/*
 * Exposes HTTP endpoints that report on and steer the running job through static members of
 * Program and the SessionManager singleton. Status, pause, resume and monitor do their work before
 * replying, while cancel is handed to a background task.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using zenmerio.rdr.common;
using rdrjob.Dto;
using rdrjob.Management;
using zenmerio.rdr.ueb;
using Newtonsoft.Json;

namespace rdrjob.Controllers
{
    public class JobsController : ApiController
    {
        [HttpGet, Route("api/jobs/status")]
        public HttpResponseMessage Status(){
            return Request.CreateResponse(HttpStatusCode.OK, Program.Status.ToString());
        }

        [Route("api/jobs/pause"), HttpGet]
        public HttpResponseMessage Pause()
        {
            Program.SetJobPause();
            return Request.CreateResponse(HttpStatusCode.OK, "Job paused");
        }

        [Route("api/jobs/resume"), HttpGet]
        public HttpResponseMessage Resume()
        {
            Program.SetJobContinue();
            return Request.CreateResponse(HttpStatusCode.OK, "Job resume");
        }

        [HttpDelete,  Route("api/jobs/cancel")]
        public HttpResponseMessage Cancel()
        {
            // SetJobCancel runs on a thread-pool task, so the "Job Cancelled" reply can be sent
            // before cancellation has finished, and an exception from that task is not reported to
            // the caller.
            Task.Factory.StartNew(() =>
            {
                Program.SetJobCancel();
            });
            return Request.CreateResponse(HttpStatusCode.OK, "Job Cancelled");
        }
 
        [HttpGet, Route("api/jobs/monitor")]
        public object Monitor(){
            return SessionManager.GetInstance().GetTaskStep();
        }
    }
}

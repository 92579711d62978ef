/*
 * Wraps a JSON HTTP service for jobs and job sessions through one HttpClient whose base address
 * comes from the "httprdrd" app setting. Each method sends one request, waits synchronously on its
 * result, and reads any JSON body back into a domain type. GetJob reports failure as null, while
 * the other methods throw an Exception carrying the response reason phrase.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;  //for parameter in function updatejobstatus

using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.domain.dtos;

namespace rdrjob.Rdrd
{
    public class RdrWrapper
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Five-minute limit per request; a slower response faults the task, which surfaces through
        /// .Result as an AggregateException.
        /// </summary>
        private readonly TimeSpan _httpTimeout = new TimeSpan(0, 0, 5, 0);

        /// <summary>
        /// The rdr wrapper constructor.
        /// </summary>
        public RdrWrapper()
        {
            // A missing setting gives null, and the Uri constructor then throws, so the wrapper
            // cannot be built without it.
            var server = ConfigurationManager.AppSettings["httprdrd"];
            this._httpClient = new HttpClient { Timeout = _httpTimeout, BaseAddress = new Uri(server) };
            this._httpClient.DefaultRequestHeaders.Clear();
            // Every request asks for JSON, which the ReadAsAsync calls then parse.
            this._httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                this._httpClient.BaseAddress = new Uri(server);
        }

        /// <summary>Gets rdrjob JobId</summary>
        /// <param name="jobid">Integer jobid to return</param>
        /// <returns></returns>
        public job GetJob(int jobid)
        {
            // The relative path resolves against BaseAddress; for example, jobid 42 requests
            // api/jobs/42.
            HttpResponseMessage res = _httpClient.GetAsync(string.Format("api/jobs/{0}", jobid)).Result;
            if (res.IsSuccessStatusCode)
            {
                // Any non-success status, including not found, falls through to null, so callers
                // must check the result.
                return res.Content.ReadAsAsync<job>().Result;
            }
            else return null;
        }


        /// <summary>Update the status of a job</summary>
        /// <param name="status">JobStatus or  VMJobStatus to set</param>
        /// <returns></returns>
        public void UpdateJobStatus(int jobid, JobStatus status, List<VMDto> vms)
        {
            // The status enum goes into the query string as its name, and the VM list travels as
            // the JSON body.
            var put_response = _httpClient.PutAsJsonAsync<List<VMDto>>(string.Format("api/jobs/status?jobid={0}&status={1}", jobid, status), vms).Result;
            if (!put_response.IsSuccessStatusCode)
            {
                throw new Exception(put_response.ReasonPhrase);
            }
        }//updatejobstatus

        /// <summary>Update the job rxo</summary>
        /// <returns></returns>
        public void UpdateJobRxo(job job)
        {
            // The whole job object is serialized as the request body.
            var put_response_rxo = _httpClient.PutAsJsonAsync<job>("api/jobs/updatecompliance", job).Result;
            if (!put_response_rxo.IsSuccessStatusCode)
            {
                throw new Exception(put_response_rxo.ReasonPhrase);
            }
        }

        /// <summary>Insert a new job session into RDR databse</summary>
        /// <param name="session">The jobsession object to persist</param>
        public job_session PostJobSession(job_session session)
        {
            var response = _httpClient.PostAsJsonAsync("api/sessions", session).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(response.ReasonPhrase);
            }
            else
            {
                // The caller gets the session parsed from the response body, not the object it
                // passed in.
                return response.Content.ReadAsAsync<job_session>().Result;
            }
        }

    }
}

/*
 * Gives each test a scratch working folder plus editable in-memory copies of the sample jobs.json
 * and ueb.json. It then writes them out and launches the rdrd stub with python3 and rdrjob.exe
 * with mono inside that folder. Edits to Jobs must come before StartRdrd, which writes jobs.json,
 * and edits to Ueb before Start or Run, which rewrite ueb.json at every launch. Tests run one at a
 * time because port 8090 and the job ports are fixed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rdrjob.Tests
{
    /// <summary>
    /// Runs the built rdrjob.exe under Mono as a user does: in a temporary working folder with the
    /// sample data of stubs/ (which a test may change first), against stubs/rdrd.py.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the test output folder: with Bin at /r/tests/bin/Debug/net48/, the
        /// result is /r.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", ".."));
        /// <summary>
        /// Takes the exe from the same configuration as the tests, for example
        /// src/bin/Debug/net48/rdrjob.exe.
        /// </summary>
        private static readonly string Exe = Path.Combine(Root, "src", "bin", new DirectoryInfo(Bin).Parent.Name, "net48", "rdrjob.exe");
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rdrjob-" + Guid.NewGuid().ToString("N"));
        public readonly JArray Jobs = JArray.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "jobs.json")));
        public JObject Ueb = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "ueb.json")));
        /// <summary>
        /// Filled from the process's output thread, so every access takes the lock.
        /// </summary>
        private readonly List<string> _rdrdOutput = new List<string>();
        private Process _rdrd;
        private Process _job;

        public Rig()
        {
            Directory.CreateDirectory(Folder);
        }

        public JObject Job(int id)
        {
            return (JObject)Jobs.First(j => (int)j["id"] == id);
        }

        /// <summary>Starts rdrd with Jobs and waits until it answers.</summary>
        public void StartRdrd()
        {
            File.WriteAllText(Path.Combine(Folder, "jobs.json"), Jobs.ToString());
            _rdrd = Launch("python3", "\"" + Path.Combine(Root, "stubs", "rdrd.py") + "\" jobs.json", null, true);
            _rdrd.OutputDataReceived += (s, e) => { lock (_rdrdOutput) if (e.Data != null) _rdrdOutput.Add(e.Data); };
            _rdrd.BeginOutputReadLine();
            // Job 0 is only a probe. Any HTTP answer, even an error status, ends the wait, since
            // Answer returns null only when the request itself fails.
            Until(() => Answer(HttpMethod.Get, "http://localhost:8090/api/jobs/0") != null);
        }

        public Process Start(string args, string timeZone = null)
        {
            File.WriteAllText(Path.Combine(Folder, "ueb.json"), Ueb.ToString());
            _job = Launch("mono", "\"" + Exe + "\" " + args, timeZone, false);
            return _job;
        }

        public int Run(string args, string timeZone = null)
        {
            var process = Start(args, timeZone);
            // A run that hangs fails the test after two minutes and is left for Dispose to kill.
            Assert.True(process.WaitForExit(120000), "rdrjob " + args + " did not end");
            return process.ExitCode;
        }

        /// <summary>The session that rdrjob wrote for elkcollect.</summary>
        public JObject Session(int jobId)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Folder, "rdrjob_sesion_" + jobId + ".elkcollect")));
        }

        public JObject RdrdJob(int id)
        {
            return JObject.Parse(Answer(HttpMethod.Get, "http://localhost:8090/api/jobs/" + id));
        }

        public List<JObject> PostedSessions()
        {
            // rdrd prints each posted session as "session " followed by its JSON, and Substring(8)
            // drops that eight-character prefix.
            lock (_rdrdOutput)
                return _rdrdOutput.Where(l => l.StartsWith("session ")).Select(l => JObject.Parse(l.Substring(8))).ToList();
        }

        /// <summary>Holds (STOP) or lets go (CONT) the rdrd process, so that rdrjob waits on it.</summary>
        public void SignalRdrd(string signal)
        {
            Process.Start("kill", "-" + signal + " " + _rdrd.Id).WaitForExit();
        }

        /// <summary>The answer of rdrjob's REST API (port 2000 + job id), null while it does not answer.</summary>
        public static string Api(HttpMethod method, int jobId, string route)
        {
            return Answer(method, "http://localhost:" + (2000 + jobId) + "/api/jobs/" + route);
        }

        private static string Answer(HttpMethod method, string url)
        {
            try
            {
                // Blocking on Result wraps connection failures and the 30 s timeout in
                // AggregateException. A response with any status code still returns its body.
                using (var response = Http.SendAsync(new HttpRequestMessage(method, url)).Result)
                    return response.Content.ReadAsStringAsync().Result;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        public static void Until(Func<bool> condition)
        {
            // Polls every 100 ms for up to 60 s. The condition is tested before the deadline, so
            // one that holds at the last check still passes.
            var end = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        private Process Launch(string file, string args, string timeZone, bool readOutput)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = readOutput };
            if (timeZone != null)
                info.EnvironmentVariables["TZ"] = timeZone;
            return Process.Start(info);
        }

        public void Dispose()
        {
            // Only the last rdrjob started is tracked, since earlier runs through Run have already
            // exited. Processes still running are killed before the folder is deleted with its
            // contents.
            foreach (var process in new[] { _job, _rdrd }.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }
    }
}

/*
 * Starts the Cloud program as a child dotnet process on the fixture's loopback port and waits
 * until it answers. Tests can then read the messages it received or make it send one. Every call
 * blocks on the HTTP result, and Dispose stops the process if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Brarovo.Tests.Transport
{
    /// <summary>
    /// Runs the built cloud stand-in (stubs/Cloud) on the fixture's loopback port.
    /// </summary>
    public sealed class CloudStandIn : IDisposable
    {
        /// <summary>
        /// Goes five levels above the test output folder to the Debug build of Cloud.dll, so that
        /// project must be built before these tests run.
        /// </summary>
        private static readonly string Program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "..", "stubs", "Cloud", "bin", "Debug", "net10.0", "Cloud.dll"));

        private readonly Process process;
        private readonly HttpClient http = new HttpClient();

        public CloudStandIn(params string[] options)
        {
            Url = "http://127.0.0.1:" + FrontFixture.CloudPort;
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Program}\" --urls {Url} " + string.Join(" ", options))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Redirected output is read asynchronously and discarded, so the child does not block
            // on a full output pipe.
            process.OutputDataReceived += (_, e) => { };
            process.ErrorDataReceived += (_, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The server counts as ready once /received returns parseable JSON; any exception,
            // such as a refused connection, means keep waiting.
            Until(() => { try { Received(); return true; } catch (Exception) { return false; } });
        }

        public string Url { get; }

        public JArray Received() => JArray.Parse(http.GetStringAsync(Url + "/received").GetAwaiter().GetResult());

        /// <summary>
        /// Returns the first received entry with that route, or null if there is none.
        /// </summary>
        public JToken ReceivedOn(string route) => Received().FirstOrDefault(r => (string)r["route"] == route);

        public void Send(string route, string json)
        {
            http.PostAsync(Url + "/send?route=" + route, new StringContent(json)).GetAwaiter().GetResult().EnsureSuccessStatusCode();
        }

        /// <summary>Waits up to 30 seconds for the condition.</summary>
        public static void Until(Func<bool> condition)
        {
            // Polls every 100 ms; once the deadline has passed, the next false result throws
            // instead of sleeping again.
            var deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            http.Dispose();
        }
    }
}

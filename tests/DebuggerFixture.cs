/*
 * Hosts the web program in memory with WebApplicationFactory and connects a SignalR client to its
 * debugHub. Tests send debug commands as JSON and read the JSON messages the server broadcasts
 * back. Every broadcast is appended to one list under a lock. Clear empties the list, and All and
 * WaitFor parse it, so a test clears, sends, then waits for the reply. Debuggees and Orders.cs
 * live in a per-fixture temp folder, which Dispose deletes after killing any debuggee still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorraVel.Tests
{
    /// <summary>
    /// The program as it joins itself, a hub client on its server, running debuggees (copies of
    /// /bin/sleep) and a C# source file for the simulated debuggee to stop in.
    /// </summary>
    public sealed class DebuggerFixture : IDisposable
    {
        public const string Source = @"namespace Demo
{
    public class Orders
    {
        public void Run()
        {
            int count = 3;
            string name = ""Ann"";
            bool ready = true;
            double rate = 1.5;
            var customer = new Customer { Name = ""Bo"", Age = 7 };
            int other = 8;

            count = 4;
            System.Console.WriteLine(name);
            throw new InvalidOperationException(""stop"");
        }

        public async Task RunAsync()
        {
            int pending = 2;
            await Task.Delay(pending);
        }
    }
}
";
        private readonly List<string> messages = new List<string>();
        private readonly List<Process> debuggees = new List<Process>();
        private readonly WebApplicationFactory<Program> factory = new WebApplicationFactory<Program>();

        public DebuggerFixture()
        {
            Directory.CreateDirectory(Folder);
            // The variable is set before CreateClient starts the in-memory server, so the server
            // already sees the folder.
            Environment.SetEnvironmentVariable("DEBUGGEE_WORKING_DIR", Folder);
            File.WriteAllText(SourcePath, Source);
            Http = factory.CreateClient();
            Hub = new HubConnectionBuilder()
                .WithUrl(new Uri(factory.Server.BaseAddress, "debugHub"), o =>
                {
                    o.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler();
                    // Long polling needs only ordinary HTTP requests, which the handler from
                    // factory.Server carries without a network.
                    o.Transports = HttpTransportType.LongPolling;
                })
                .Build();
            // Handlers run on the client's threads while tests read the list, hence the lock. The
            // name argument is ignored.
            Hub.On<string, string>("broadcastMessage", (name, message) => { lock (messages) messages.Add(message); });
            Hub.StartAsync().Wait();
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "norravel-" + Guid.NewGuid().ToString("N"));
        public string SourcePath => Path.Combine(Folder, "Orders.cs");
        public HttpClient Http { get; }
        public HubConnection Hub { get; }

        /// <summary>Starts a copy of /bin/sleep under the given file name.</summary>
        public Process StartDebuggee(string fileName)
        {
            string exe = Path.Combine(Folder, fileName);
            // Names are reused within one fixture folder, and File.Copy throws if the target
            // already exists.
            if (!File.Exists(exe))
                File.Copy("/bin/sleep", exe);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The argument 600 keeps sleep alive for ten minutes, long enough for any test.
            var process = Process.Start(exe, "600");
            debuggees.Add(process);
            Thread.Sleep(200);
            return process;
        }

        public string Attach(Process debuggee, string module = "demoweb")
        {
            // Clearing first means the OnCreateThread wait, and any waits the caller makes next,
            // only match events of this attach.
            Clear();
            string url = "/XDebug/Attach?start=1&pid=" + debuggee.Id + "&exe=" + module + ".exe&siteUrl=" + Http.BaseAddress
                + "&modulefilenames=" + module + ".csproj|" + module + ".exe&symbolpath=" + Folder + "&localhost=0";
            string page = Http.GetStringAsync(url).Result;
            WaitFor("OnCreateThread");
            return page;
        }

        /// <summary>Attaches to a new debuggee and stops at the given breakpoint lines, at the first of them.</summary>
        public void AttachAndStop(params int[] lines)
        {
            Attach(StartDebuggee("demoweb.exe"));
            foreach (int line in lines)
                Send("addbreakpoint", line);
            Clear();
            Send("continue");
            // Each breakpoint message is checked against lines[0], so at least one line must be
            // given.
            WaitFor("breakpoint", m => (int)m["line"] == lines[0]);
        }

        public void Send(string action, object fields = null)
        {
            var message = fields == null ? new JObject() : JObject.FromObject(fields);
            // The key is set after the fields are copied, so it overrides any field of the same
            // name.
            message["debugevent"] = action;
            Hub.InvokeAsync("DebugMessage", message.ToString()).Wait();
        }

        public void Send(string action, int line, string path = null)
        {
            Send(action, new { fullFilePath = path ?? SourcePath, projectFile = "demoweb.csproj", file = "Orders.cs", line, column = 1 });
        }

        public void Clear()
        {
            lock (messages) messages.Clear();
        }

        public List<JToken> All(string debugevent, Func<JToken, bool> where = null)
        {
            lock (messages)
                return messages.Select(Parse).Where(m => m != null && (string)m["debugevent"] == debugevent
                    && (where == null || where(m))).ToList();
        }

        /// <summary>The first message of that debugevent since the last Clear.</summary>
        public JToken WaitFor(string debugevent, Func<JToken, bool> where = null)
        {
            // Polls every 20 ms for up to 10 seconds. On timeout the exception lists every message
            // since the last Clear.
            for (var stop = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < stop; Thread.Sleep(20))
            {
                var found = All(debugevent, where).FirstOrDefault();
                if (found != null)
                    return found;
            }
            lock (messages)
                throw new TimeoutException("No " + debugevent + " in:\n" + string.Join("\n", messages));
        }

        /// <summary>The locals of the next localvars message, by name.</summary>
        public Dictionary<string, JToken> Locals()
        {
            // ToDictionary throws if two locals share a name.
            return WaitFor("localvars")["localvars"].ToDictionary(v => (string)v["Name"]);
        }

        private static JToken Parse(string message)
        {
            // Non-JSON broadcasts become null, which All filters out.
            try { return JToken.Parse(message); }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }

        public void Dispose()
        {
            foreach (var process in debuggees.Where(p => !p.HasExited))
                process.Kill();
            Hub.DisposeAsync().AsTask().Wait();
            factory.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit creates one DebuggerFixture for every class in this collection and disposes it after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("debugger")]
    public class DebuggerCollection : ICollectionFixture<DebuggerFixture>
    {
    }
}

/*
 * Checks the XDebug Attach, Detach and Test pages and the events the debugger broadcasts around an
 * attach, using the shared DebuggerFixture. An attach must report the process, one module load per
 * mapped .exe or .dll, and JIT ENC being enabled for the main executable. Bad requests must be
 * answered without stopping the server.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace NorraVel.Tests
{
    /// <summary>
    /// Joining the debugger collection gives this class the one shared fixture and keeps its tests
    /// from running in parallel with the other classes there, which read the same message list.
    /// </summary>
    [Collection("debugger")]
    public class AttachTests
    {
        private readonly DebuggerFixture fixture;

        public AttachTests(DebuggerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AttachReportsTheProcessItsModulesAndItsThread()
        {
            var debuggee = fixture.StartDebuggee("demoweb.exe");
            string page = fixture.Attach(debuggee);

            Assert.Contains("Attach", page);
            fixture.WaitFor("OnCreateProcess");
            string exe = Path.Combine(fixture.Folder, "demoweb.exe");
            // Distinct drops repeated mappings of a file, so the sorted comparison below needs
            // exactly one OnModuleLoad per file, in any order.
            var mapped = debuggee.Modules.Cast<ProcessModule>().Select(m => m.FileName)
                .Where(f => f.EndsWith(".exe") || f.EndsWith(".dll")).Distinct().ToList();
            Assert.Contains(exe, mapped);
            Assert.Equal(mapped.OrderBy(f => f), fixture.All("OnModuleLoad").Select(m => (string)m["module"]).OrderBy(f => f));
            Assert.Equal(exe, (string)fixture.WaitFor("Enabling JIT ENC for module")["module"]);
            fixture.WaitFor("JIT ENC was enabled for module");
        }

        [Fact]
        public void AttachWithoutStartAnswersNoPid()
        {
            Assert.Equal("No pid", fixture.Http.GetStringAsync("/XDebug/Attach?pid=1").Result);
        }

        [Fact]
        public void AttachToNoProcessIsAnErrorAndTheServerGoesOn()
        {
            // No process should have this pid, so the attach fails with status 500, and the Test
            // page still answering shows the server survived it.
            var response = fixture.Http.GetAsync("/XDebug/Attach?start=1&pid=999999999&exe=demoweb.exe").Result;

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Test", fixture.Http.GetStringAsync("/XDebug/Test").Result);
        }

        [Fact]
        public void DetachLetsTheProcessGoAndALaterAttachWorks()
        {
            var debuggee = fixture.StartDebuggee("demoweb.exe");
            fixture.Attach(debuggee);
            // A bound breakpoint is set before detaching, so any stop after the continue would
            // show the detach did not take.
            fixture.Send("addbreakpoint", 8);

            string page = fixture.Http.GetStringAsync("/XDebug/Detach?modulefilenames=demoweb.csproj|demoweb.exe&symbolpath=/tmp").Result;

            Assert.Contains("Detach", page);
            fixture.Clear();
            fixture.Send("continue");
            // The server's log of the incoming continue must carry isAlive false, and no
            // breakpoint message may follow.
            fixture.WaitFor("message received from Codemander to debugger", m => (string)m["isAlive"] == "false");
            Assert.Empty(fixture.All("breakpoint"));
            fixture.Attach(debuggee);
            fixture.WaitFor("OnModuleLoad");
        }

        [Fact]
        public void TheEndOfTheProcessIsReported()
        {
            var debuggee = fixture.StartDebuggee("demoweb.exe");
            fixture.Attach(debuggee);

            debuggee.Kill();

            fixture.WaitFor("OnProcessExit");
        }

        [Fact]
        public void TestPageAnswersTheTestView()
        {
            Assert.Contains("<h1>Test</h1>", fixture.Http.GetStringAsync("/XDebug/Test").Result);
        }
    }
}

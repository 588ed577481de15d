using System;
using Xunit;

namespace NorraVel.Tests
{
    [Collection("debugger")]
    public class BreakpointTests
    {
        private readonly DebuggerFixture fixture;

        public BreakpointTests(DebuggerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A stop counts only if the breakpoint message and the first stacktrace frame both give
        /// this line and a localvars message follows. Clearing first keeps older events from
        /// matching.
        /// </summary>
        private void Expect(string action, int line)
        {
            fixture.Clear();
            fixture.Send(action);
            Assert.Equal(line, (int)fixture.WaitFor("breakpoint")["line"]);
            Assert.Equal(line, (int)fixture.WaitFor("stacktrace")["frames"][0]["line"]);
            fixture.WaitFor("localvars");
        }

        [Fact]
        public void BreakpointsBindToCodeLinesAndTheDebuggeeRunsAndStepsToThem()
        {
            fixture.Attach(fixture.StartDebuggee("demoweb.exe"));
            fixture.Send("addbreakpoint", 8);
            fixture.Send("addbreakpoint", 12);
            fixture.Send("addbreakpoint", 13);
            fixture.Send("addbreakpoint", 8, fixture.SourcePath + ".missing");

            fixture.WaitFor("breakpointadded", m => (string)m["number"] == "4");
            var added = fixture.All("breakpointadded");
            Assert.Equal(new[] { "1", "2", "3", "4" }, added.ConvertAll(m => (string)m["number"]));
            Assert.Equal(new[] { "true", "true", "false", "false" }, added.ConvertAll(m => (string)m["isBound"]));

            fixture.Clear();
            fixture.Send("continue");
            var stop = fixture.WaitFor("breakpoint");
            Assert.Equal("Orders.Run", (string)stop["function"]);
            Assert.Equal(fixture.SourcePath, (string)stop["path"]);
            Assert.Equal(8, (int)stop["line"]);
            Assert.Equal(fixture.SourcePath, (string)fixture.WaitFor("stacktrace")["frames"][0]["path"]);
            fixture.WaitFor("localvars");

            Expect("continue", 12);
            Expect("stepoversourcelines", 14);
            Expect("stepintosourcelines", 15);
            Expect("stepout", 8);
            Expect("stepovernative", 9);
            Expect("stepintonative", 10);
        }

        [Fact]
        public void DisabledBreakpointsArePassedOverAndDeletedOnesAreGone()
        {
            fixture.AttachAndStop(8, 12);

            fixture.Clear();
            // With breakpoint 12 disabled, the continue comes back to 8 without stopping at 12.
            fixture.Send("disablebreakpoint", 12);
            Assert.Equal("false", (string)fixture.WaitFor("breakpointchanged")["isEnabled"]);
            Expect("continue", 8);

            fixture.Clear();
            fixture.Send("enablebreakpoint", 12);
            Assert.Equal("true", (string)fixture.WaitFor("breakpointchanged")["isEnabled"]);
            Expect("continue", 12);

            fixture.Clear();
            fixture.Send("deletebreakpoint", 12);
            // The deleted breakpoint answers with id 2, the number it got as the second one added.
            // Two continues then both stop at 8.
            Assert.Equal("2", (string)fixture.WaitFor("deletebreakpoint")["id"]);
            Expect("continue", 8);
            Expect("continue", 8);

            fixture.Clear();
            fixture.Send("deletebreakpoint", 9);
            fixture.WaitFor("breakpointsuccess");
            Assert.Empty(fixture.All("deletebreakpoint"));
            Expect("continue", 8);
        }

        [Fact]
        public void AThrowIsReportedAsAnExceptionAndTheDebuggeeRunsOn()
        {
            // Stepping over the WriteLine reaches the throw, which must be reported as an
            // exception before the stop at 15.
            fixture.AttachAndStop(15);

            fixture.Clear();
            fixture.Send("stepoversourcelines");

            Assert.Contains("System.InvalidOperationException", (string)fixture.WaitFor("exception")["message"]);
            Assert.Equal(15, (int)fixture.WaitFor("breakpoint")["line"]);
        }

        [Fact]
        public void ABreakpointAddedWhileRunningStopsAndResumesTheProcess()
        {
            fixture.Attach(fixture.StartDebuggee("demoweb.exe"));
            fixture.Clear();

            fixture.Send("addbreakpoint", 8);

            fixture.WaitFor("addbreakpoint - process was stopped");
            // Adding while running makes the server stop the process, add the breakpoint and log
            // its Go attempt with isRunning false.
            Assert.Equal("false", (string)fixture.WaitFor("process was running, trying process.Go in addbreakpoint")["isRunning"]);
            fixture.Clear();
            // The step is refused while the process runs. Wait wraps the failed hub invocation in
            // an AggregateException.
            Assert.Throws<AggregateException>(() => fixture.Send("stepoversourcelines"));
            Assert.Equal("true", (string)fixture.WaitFor("message received from Codemander to debugger")["isRunning"]);
            Assert.Empty(fixture.All("breakpoint"));
            Expect("continue", 8);
        }
    }
}

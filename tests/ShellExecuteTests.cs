/*
 * Tests ShellExecute.ExecuteCommandline running /bin/sh. Normal output is returned, and standard
 * output and error written at once are both fully kept. A nonzero exit throws
 * ShellExecuteException carrying the exit code and the errors, with the output in its message. A
 * command that cannot start throws a plain Exception naming it.
 */
using System.Linq;
using Xunit;

namespace NorraVel.Tests
{
    public class ShellExecuteTests
    {
        [Fact]
        public void ACommandGivesItsOutput()
        {
            Assert.Equal("hello", new ShellExecute().ExecuteCommandline("/bin/sh", "-c \"echo hello\"").Trim());
        }

        [Fact]
        public void OutputAndErrorsWrittenTogetherAreAllKept()
        {
            string line = new string('x', 8000);
            // Enough pool threads for both streams' events to come at once, as on a busy server.
            System.Threading.ThreadPool.SetMinThreads(8, 8);
            // Two pipelines each write 5000 lines of 8000 characters, one to standard output and
            // one to error. The wait makes the shell exit only after both finish.
            string output = new ShellExecute().ExecuteCommandline("/bin/sh",
                "-c \"yes " + line + " 2>/dev/null | head -n 5000 & yes " + line + " 2>/dev/null | head -n 5000 >&2; wait\"");

            // 5000 lines from each stream give 10000, so no line from either stream may be lost.
            Assert.Equal(10000, output.Split('\n').Count(text => text.Trim() == line));
        }

        [Fact]
        public void AFailingCommandThrowsItsExitCodeAndErrors()
        {
            var ex = Assert.Throws<ShellExecute.ShellExecuteException>(
                () => new ShellExecute().ExecuteCommandline("/bin/sh", "-c \"echo done; echo broken >&2; exit 3\""));

            Assert.Equal(3, ex.ExitCode);
            Assert.Equal("broken", ex.Errors.Trim());
            Assert.Contains("done", ex.Message);
        }

        [Fact]
        public void ACommandThatCannotStartThrowsAPlainException()
        {
            // Assert.Throws requires exactly System.Exception, so a subclass here would fail the
            // test.
            var ex = Assert.Throws<System.Exception>(() => new ShellExecute().ExecuteCommandline("/no/such/command", ""));

            Assert.Contains("/no/such/command", ex.Message);
        }
    }
}

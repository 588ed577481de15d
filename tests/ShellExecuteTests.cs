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
            var ex = Assert.Throws<System.Exception>(() => new ShellExecute().ExecuteCommandline("/no/such/command", ""));

            Assert.Contains("/no/such/command", ex.Message);
        }
    }
}

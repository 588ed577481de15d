using Xunit;

namespace NorraVel.Tests
{
    [Collection("debugger")]
    public class LocalsTests
    {
        private readonly DebuggerFixture fixture;

        public LocalsTests(DebuggerFixture fixture)
        {
            this.fixture = fixture;
        }

        private void Change(string name, string value)
        {
            // The async flag is sent as the string "false", not a boolean.
            fixture.Send("changevalue", new { name, value, isAsync = "false" });
        }

        /// <summary>The locals after the given node action (closing a node that is not open only lists them).</summary>
        private System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JToken> Locals(string action = "closevarnode", string node = "none")
        {
            fixture.Clear();
            fixture.Send(action, new { nodeidentifier = node });
            return fixture.Locals();
        }

        [Fact]
        public void LocalsAreListedExpandedAndChanged()
        {
            fixture.AttachAndStop(14);

            var locals = fixture.Locals();
            // Assert.Equal on sequences also checks order, so the locals must be listed in
            // declaration order.
            Assert.Equal(new[] { "count", "name", "ready", "rate", "customer", "other" }, locals.Keys);
            Assert.Equal("System.Int32", (string)locals["count"]["TypeName"]);
            Assert.Equal("3", (string)locals["count"]["StringValue"]);
            Assert.Equal("Ann", (string)locals["name"]["StringValue"]);
            Assert.Equal("True", (string)locals["ready"]["StringValue"]);
            Assert.Equal("1.5", (string)locals["rate"]["StringValue"]);
            Assert.True((bool)locals["customer"]["IsComplexType"]);
            // A complex local has no fields listed until its node is expanded.
            Assert.False(locals["customer"]["Fields"].HasValues);

            var fields = Locals("expandvarnode", "customer")["customer"]["Fields"];
            Assert.Equal("Name", (string)fields[0]["Name"]);
            Assert.Equal("Bo", (string)fields[0]["StringValue"]);
            Assert.Equal("Age", (string)fields[1]["Name"]);
            Assert.Equal("7", (string)fields[1]["StringValue"]);

            Change("count", "5");
            Change("name", "Eve");
            Change("customer.Age", "9");
            // Closing the node both collapses customer and re-reads the values changed above.
            locals = Locals("closevarnode", "customer");
            Assert.False(locals["customer"]["Fields"].HasValues);
            Assert.Equal("5", (string)locals["count"]["StringValue"]);
            Assert.Equal("Eve", (string)locals["name"]["StringValue"]);
            // Re-expanding shows the nested change to Age. The node is closed again so later
            // listings start collapsed.
            Assert.Equal("9", (string)Locals("expandvarnode", "customer")["customer"]["Fields"][1]["StringValue"]);
            Locals("closevarnode", "customer");

            // A value that names another local is resolved to that local's value, here 8.
            Change("count", "other");
            Assert.Equal("8", (string)Locals()["count"]["StringValue"]);

            fixture.Clear();
            fixture.Send("stepoversourcelines");
            // Stepping reports the locals again, and count is expected to read 4 at the next line.
            Assert.Equal("4", (string)fixture.Locals()["count"]["StringValue"]);
        }

        [Fact]
        public void AValueThatDoesNotFitOrResolveChangesNothing()
        {
            fixture.AttachAndStop(14);

            fixture.Clear();
            // 2.5 cannot be stored in an Int32, so the setter logs a type mismatch.
            Change("count", "2.5");
            Assert.Contains("Type mismatch", (string)fixture.WaitFor("ChangeVariableValue: Exception when setting variable value")["message"]);
            fixture.Clear();
            Change("count", "nosuch");
            Assert.Equal("cannot resolve value or expression nosuch",
                (string)fixture.WaitFor("ChangeVariableValue: Exception when setting variable value")["message"]);
            fixture.Clear();
            // A string literal cannot be assigned to the complex customer local.
            Change("customer", "\"text\"");
            fixture.WaitFor("ChangeVariableValue: Exception when setting variable value");
            fixture.Clear();
            // An unknown variable name logs a different message from a failed assignment.
            Change("nosuch", "1");
            fixture.WaitFor("ChangeVariableValue: Did not find variable");

            // After the four failures count is still 3, and customer still shows its type name as
            // its value.
            var locals = Locals();
            Assert.Equal("3", (string)locals["count"]["StringValue"]);
            Assert.Equal("Customer", (string)locals["customer"]["StringValue"]);
        }

        [Fact]
        public void EachLiteralKindBecomesAValueOfItsType()
        {
            fixture.AttachAndStop(14);

            Change("ready", "false");
            Change("rate", "2.25");
            Change("other", "-7");
            // The null literal clears the reference, which the listing reports through IsNull.
            Change("customer", "null");

            var locals = Locals();
            Assert.Equal("False", (string)locals["ready"]["StringValue"]);
            Assert.Equal("2.25", (string)locals["rate"]["StringValue"]);
            Assert.Equal("-7", (string)locals["other"]["StringValue"]);
            Assert.True((bool)locals["customer"]["IsNull"]);
        }

        [Fact]
        public void LocalsOfAnAsyncMethodAreMarkedAsync()
        {
            fixture.AttachAndStop(22);

            var pending = fixture.Locals()["pending"];

            // Locals of an async method are flagged as async and still show their value.
            Assert.True((bool)pending["IsAsyncLocalVariable"]);
            Assert.Equal("2", (string)pending["StringValue"]);
        }
    }
}

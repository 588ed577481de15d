/*
 * Tests the debugger's edit-and-continue path by building metadata and portable PDB deltas with
 * System.Reflection.Metadata, sending them through the shared fixture as a "senddeltas" request,
 * and checking the debugger's log messages. MetadataDelta and PdbDelta produce the byte arrays.
 * SendDeltas base64-encodes them with a one-byte IL body. Failure waits for the delta exception
 * text and also asserts that no success message was logged. One test follows an accepted delta
 * through the function remap on resume. The other checks that malformed deltas are refused and
 * that a module of another project can still be edited.
 */
using System;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using Xunit;

namespace NorraVel.Tests
{
    [Collection("debugger")]
    public class EditAndContinueTests
    {
        private const string Applied = "Inside DebugMessage, deltas successfully applied.";
        private const string Failed = "Inside DebugMessage, delta exception: ";
        private readonly DebuggerFixture fixture;

        public EditAndContinueTests(DebuggerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>A metadata delta that edits method 1, with or without its EnC log.</summary>
        private static byte[] MetadataDelta(bool withEncLog)
        {
            var metadata = new MetadataBuilder();
            // Each call makes fresh module, EnC and base GUIDs for a generation-1 module, so no
            // two deltas share ids.
            metadata.AddModule(1, metadata.GetOrAddString("demoweb.exe"), metadata.GetOrAddGuid(Guid.NewGuid()),
                metadata.GetOrAddGuid(Guid.NewGuid()), metadata.GetOrAddGuid(Guid.NewGuid()));
            // Without the log and map entries the result is still valid metadata. The second test
            // expects the debugger to refuse it with a message naming the EnC log.
            if (withEncLog)
            {
                metadata.AddEncLogEntry(MetadataTokens.MethodDefinitionHandle(1), EditAndContinueOperation.Default);
                metadata.AddEncMapEntry(MetadataTokens.MethodDefinitionHandle(1));
            }
            var blob = new BlobBuilder();
            // Both RVAs are zero because the delta carries no method bodies or mapped field data
            // in this blob.
            new MetadataRootBuilder(metadata).Serialize(blob, 0, 0);
            return blob.ToArray();
        }

        private static byte[] PdbDelta()
        {
            var blob = new BlobBuilder();
            // Every table row count is zero and there is no entry point, so this is an empty but
            // well-formed portable PDB.
            new PortablePdbBuilder(new MetadataBuilder(), ImmutableArray.Create(new int[MetadataTokens.TableCount]), default(MethodDefinitionHandle))
                .Serialize(blob);
            return blob.ToArray();
        }

        private void SendDeltas(byte[] metadata, byte[] pdb, string project = "demoweb")
        {
            // Clearing first means the waits that follow can only be satisfied by messages logged
            // after this send.
            fixture.Clear();
            fixture.Send("senddeltas", new
            {
                projectFile = "/repo/" + project + "/" + project + ".csproj",
                file = "Orders.cs",
                fullFilePath = fixture.SourcePath,
                metadataString = Convert.ToBase64String(metadata),
                ilString = Convert.ToBase64String(new byte[] { 0x2A }),
                pdbString = Convert.ToBase64String(pdb),
            });
        }

        private string Failure(byte[] metadata, byte[] pdb, string project = "demoweb")
        {
            SendDeltas(metadata, pdb, project);
            // Waits for the failure log entry and returns its message text, so callers can check
            // why the delta was refused.
            string message = (string)fixture.WaitFor(Failed)["message"];
            Assert.Empty(fixture.All(Applied));
            return message;
        }

        [Fact]
        public void AppliedDeltasRemapTheFunctionOnTheNextResume()
        {
            fixture.AttachAndStop(8, 12);

            SendDeltas(MetadataDelta(true), PdbDelta());
            fixture.WaitFor(Applied);

            fixture.Clear();
            fixture.Send("continue");
            // The remap must offer a settable IP, then complete, then reapply breakpoints. The
            // waits run in this order.
            fixture.WaitFor("CorProcess_OnFunctionRemapOpportunity", m => (string)m["canSetIP?"] == "true");
            fixture.WaitFor("CorProcess_OnFunctionRemapComplete");
            fixture.WaitFor("ReApplyAllBreakpoints");
            Assert.Equal(12, (int)fixture.WaitFor("breakpoint")["line"]);
            // The breakpoints reapplied after the remap are expected to be reported as numbers 3
            // and 4.
            Assert.Equal(new[] { "3", "4" }, fixture.All("breakpointadded").ConvertAll(m => (string)m["number"]));
            Assert.Empty(fixture.All("Inside CorProcess_OnFunctionRemapOpportunity, exception: "));
        }

        [Fact]
        public void BadDeltasAreRefusedAndAProjectModuleOfAnyNameIsEditable()
        {
            fixture.AttachAndStop(8);

            // Four arbitrary bytes are not metadata, so any non-empty failure message is accepted
            // here.
            Assert.NotEmpty(Failure(new byte[] { 1, 2, 3, 4 }, PdbDelta()));
            Assert.Contains("EnC log", Failure(MetadataDelta(false), PdbDelta()));
            // Passing metadata where the PDB belongs must be refused with a message about the
            // portable PDB.
            Assert.Contains("portable PDB", Failure(MetadataDelta(true), MetadataDelta(true)));

            // A project named other than demoweb must still accept the same valid delta.
            fixture.Attach(fixture.StartDebuggee("worker.exe"), "worker");
            SendDeltas(MetadataDelta(true), PdbDelta(), "worker");
            fixture.WaitFor(Applied);
        }
    }
}

// Stand-in for the CLR debugging engine: it simulates the debuggee and is not the real engine.
// A module's symbol reader: it takes portable-PDB deltas for edit and continue and reads nothing else.
namespace CodemanderDebuggerEngine
{
    using System;
    using System.Collections.Immutable;
    using System.Diagnostics.SymbolStore;
    using System.Reflection.Metadata;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    internal class SymbolReader : ISymbolReader, CorDebugger.ISymbolReader2
    {
        /// <summary>Reads the whole stream through IStream and takes it only when it is a portable PDB.</summary>
        public void UpdateSymbolStore(string fileName, IStream stream)
        {
            stream.Stat(out STATSTG stat, 1);
            var bytes = new byte[stat.cbSize];
            var buffer = new byte[4096];
            IntPtr read = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                for (int offset = 0; offset < bytes.Length;)
                {
                    stream.Read(buffer, Math.Min(buffer.Length, bytes.Length - offset), read);
                    int count = Marshal.ReadInt32(read);
                    if (count == 0)
                        throw new BadImageFormatException("The symbol stream ended early.");
                    Array.Copy(buffer, 0, bytes, offset, count);
                    offset += count;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
            // The real UpdateSymbolStore merges the delta into the module's symbols; this stub
            // parses it only to check that it is a portable PDB, then drops it and keeps nothing.
            using (var provider = MetadataReaderProvider.FromPortablePdbImage(ImmutableArray.Create(bytes)))
            {
                if (provider.GetMetadataReader().DebugMetadataHeader == null)
                    throw new BadImageFormatException("The symbol delta is not a portable PDB.");
            }
        }

        public SymbolToken UserEntryPoint => throw new NotSupportedException();
        public ISymbolDocument GetDocument(string url, Guid language, Guid languageVendor, Guid documentType) => throw new NotSupportedException();
        public ISymbolDocument[] GetDocuments() => throw new NotSupportedException();
        public ISymbolVariable[] GetGlobalVariables() => throw new NotSupportedException();
        public ISymbolMethod GetMethod(SymbolToken method) => throw new NotSupportedException();
        public ISymbolMethod GetMethod(SymbolToken method, int version) => throw new NotSupportedException();
        public ISymbolMethod GetMethodFromDocumentPosition(ISymbolDocument document, int line, int column) => throw new NotSupportedException();
        public ISymbolNamespace[] GetNamespaces() => throw new NotSupportedException();
        public byte[] GetSymAttribute(SymbolToken parent, string name) => throw new NotSupportedException();
        public ISymbolVariable[] GetVariables(SymbolToken parent) => throw new NotSupportedException();
    }
}

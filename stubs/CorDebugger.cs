// Stand-in for the CLR debugging engine (raw debugging API): it simulates the debuggee and is not
// the real engine. See README.md and the simulated DebugProcess in DebuggerEngine.cs.
namespace CorDebugger
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Globalization;
    using System.Reflection.Metadata;
    using System.Reflection.Metadata.Ecma335;
    using System.Runtime.InteropServices.ComTypes;

    public enum ManagedCallbackType
    {
        OnBreakpoint, OnStepComplete, OnBreak, OnException, OnEvalComplete, OnEvalException, OnCreateProcess,
        OnProcessExit, OnCreateThread, OnThreadExit, OnModuleLoad, OnModuleUnload, OnClassLoad, OnClassUnload,
        OnDebuggerError, OnLogMessage, OnLogSwitch, OnCreateAppDomain, OnAppDomainExit, OnAssemblyLoad,
        OnAssemblyUnload, OnControlCTrap, OnNameChange, OnUpdateModuleSymbols, OnFunctionRemapOpportunity,
        OnFunctionRemapComplete, OnBreakpointSetError, OnException2, OnExceptionUnwind2, OnMDANotification,
        OnExceptionInCallback, OnCustomNotification
    }

    public enum CorDebugJITCompilerFlags
    {
        CompilerEncEnabled = 1
    }

    public enum CorElementType
    {
        ELEMENT_TYPE_BOOLEAN, ELEMENT_TYPE_CHAR, ELEMENT_TYPE_I1, ELEMENT_TYPE_U1, ELEMENT_TYPE_I2, ELEMENT_TYPE_U2,
        ELEMENT_TYPE_I4, ELEMENT_TYPE_U4, ELEMENT_TYPE_I8, ELEMENT_TYPE_U8, ELEMENT_TYPE_R4, ELEMENT_TYPE_R8,
        ELEMENT_TYPE_STRING, ELEMENT_TYPE_CLASS
    }

    /// <summary>The raw side of a simulated process; its run control is the owning DebugProcess's.</summary>
    public class CorProcess
    {
        private readonly CodemanderDebuggerEngine.DebugProcess owner;

        internal CorProcess(CodemanderDebuggerEngine.DebugProcess owner, int id)
        {
            this.owner = owner;
            Id = id;
        }

        public int Id { get; }
        public IEnumerable AppDomains { get; internal set; } = new List<CorAppDomain>();

        public event EventHandler<CorFunctionRemapOpportunityEventArgs> OnFunctionRemapOpportunity;
        public event EventHandler<CorFunctionRemapCompleteEventArgs> OnFunctionRemapComplete;

        public void Stop(int timeout) => owner.Pause();

        public void Continue(bool outOfBand) => owner.ContinueFromStop();

        /// <summary>
        /// The thread argument is ignored and any queued work counts, whereas the runtime answers
        /// for the given thread when one is passed.
        /// </summary>
        public bool HasQueuedCallbacks(CorThread thread) => owner.HasQueuedCallbacks;

        internal void RaiseRemapOpportunity(CorFunctionRemapOpportunityEventArgs e) => OnFunctionRemapOpportunity?.Invoke(this, e);

        internal void RaiseRemapComplete(CorFunctionRemapCompleteEventArgs e) => OnFunctionRemapComplete?.Invoke(this, e);

        internal bool RemapPending { get; set; }
    }

    public class CorAppDomain
    {
        public IEnumerable Assemblies { get; } = new List<CorAssembly>();
    }

    public class CorAssembly
    {
        internal CorAssembly(string name) { Name = name; }
        public string Name { get; }
        public IEnumerable Modules { get; } = new List<CorModule>();
    }

    public class CorModule
    {
        private readonly CorProcess process;

        internal CorModule(CorProcess process, string name)
        {
            this.process = process;
            Name = name;
        }

        public string Name { get; }
        public CorDebugJITCompilerFlags JITCompilerFlags { get; set; }

        /// <summary>
        /// Hands back the module object itself for the one accepted GUID, where the runtime returns
        /// a metadata import object for the requested interface.
        /// </summary>
        public object GetMetaDataInterface(Guid interfaceId)
        {
            if (interfaceId != typeof(Microsoft.DiaSymReader.PortablePdb.IMetadataImport).GUID)
                throw new ArgumentException("No metadata interface " + interfaceId + " for " + Name);
            return this;
        }

        /// <summary>Takes an edit when the module was made editable and the delta is metadata with an EnC log.</summary>
        public void ApplyChanges(byte[] metadataDelta, byte[] ilDelta)
        {
            // The IL delta is never read and the module does not change. The runtime applies both
            // deltas, while this stub only checks the metadata delta and marks a remap pending.
            if (JITCompilerFlags != CorDebugJITCompilerFlags.CompilerEncEnabled)
                throw new InvalidOperationException("Module " + Name + " was not made editable when it loaded.");
            using (var provider = MetadataReaderProvider.FromMetadataImage(ImmutableArray.Create(metadataDelta)))
            {
                if (provider.GetMetadataReader().GetTableRowCount(TableIndex.EncLog) == 0)
                    throw new BadImageFormatException("The metadata delta has no EnC log.");
            }
            process.RemapPending = true;
        }
    }

    public class CorThread
    {
        internal CorThread(int id, CorAppDomain appDomain)
        {
            Id = id;
            AppDomain = appDomain;
        }

        public int Id { get; }
        public CorAppDomain AppDomain { get; }
        public CorFrame ActiveFrame { get; internal set; }

        /// <summary>
        /// The eval is not bound to the thread and runs no code in the debuggee. It only makes
        /// primitives, null references and strings.
        /// </summary>
        public CorEval CreateEval() => new CorEval();
    }

    public class CorFrame
    {
        private readonly int firstLine;
        private readonly int lastLine;

        internal CorFrame(int firstLine, int lastLine)
        {
            this.firstLine = firstLine;
            this.lastLine = lastLine;
        }

        internal bool Remapped { get; private set; }

        /// <summary>
        /// An offset counts as valid when it lies in the frame's source-line range, rather than
        /// being checked against the method's IL.
        /// </summary>
        public bool CanSetIP(int offset) => offset >= firstLine && offset <= lastLine;

        public void RemapFunction(int newILOffset)
        {
            if (!CanSetIP(newILOffset))
                throw new ArgumentOutOfRangeException(nameof(newILOffset), "Offset " + newILOffset + " is outside the function.");
            Remapped = true;
        }
    }

    public class CorFunction
    {
        internal CorFunction(CodemanderDebuggerEngine.DebugFunction function, CorModule module)
        {
            Function = function;
            Module = module;
        }

        internal CodemanderDebuggerEngine.DebugFunction Function { get; }
        public CorModule Module { get; }

        public override string ToString() => Function.FullName;
    }

    /// <summary>Makes new values in the simulated debuggee.</summary>
    public class CorEval
    {
        public CorValue Result { get; private set; }

        public CorValue CreateValue(CorElementType type)
        {
            if (type == CorElementType.ELEMENT_TYPE_CLASS)
                return new CorReferenceValue("System.Object", null);
            return new CorGenericValue(Activator.CreateInstance(CorGenericValue.ClrTypes[type]));
        }

        public void NewString(string value)
        {
            Result = new CorReferenceValue("System.String", value);
        }
    }

    public class CorValue
    {
        public CorElementType Type { get; protected set; }

        public CorGenericValue CastToGenericValue() => this as CorGenericValue;
        public CorReferenceValue CastToReferenceValue() => this as CorReferenceValue;
        public CorHeapValue CastToHeapValue() => this as CorHeapValue;
    }

    /// <summary>A primitive.</summary>
    public class CorGenericValue : CorValue
    {
        internal static readonly Dictionary<CorElementType, Type> ClrTypes = new Dictionary<CorElementType, Type>
        {
            { CorElementType.ELEMENT_TYPE_BOOLEAN, typeof(bool) }, { CorElementType.ELEMENT_TYPE_CHAR, typeof(char) },
            { CorElementType.ELEMENT_TYPE_I1, typeof(sbyte) }, { CorElementType.ELEMENT_TYPE_U1, typeof(byte) },
            { CorElementType.ELEMENT_TYPE_I2, typeof(short) }, { CorElementType.ELEMENT_TYPE_U2, typeof(ushort) },
            { CorElementType.ELEMENT_TYPE_I4, typeof(int) }, { CorElementType.ELEMENT_TYPE_U4, typeof(uint) },
            { CorElementType.ELEMENT_TYPE_I8, typeof(long) }, { CorElementType.ELEMENT_TYPE_U8, typeof(ulong) },
            { CorElementType.ELEMENT_TYPE_R4, typeof(float) }, { CorElementType.ELEMENT_TYPE_R8, typeof(double) },
        };

        private object value;

        internal CorGenericValue(object value)
        {
            this.value = value;
            foreach (var pair in ClrTypes)
                if (pair.Value == value.GetType())
                    Type = pair.Key;
        }

        public object GetValue() => value;

        public void SetValue(object newValue)
        {
            value = Convert.ChangeType(newValue, value.GetType(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A reference of a declared type to a string, an object (a CorHeapValue) or null.</summary>
    public class CorReferenceValue : CorValue
    {
        internal CorReferenceValue(string typeName, object target)
        {
            TypeName = typeName;
            Target = target;
            Type = typeName == "System.String" ? CorElementType.ELEMENT_TYPE_STRING : CorElementType.ELEMENT_TYPE_CLASS;
        }

        internal string TypeName { get; }
        internal object Target { get; set; }
    }

    /// <summary>An object on the simulated heap.</summary>
    public class CorHeapValue : CorValue
    {
        internal CorHeapValue(string typeName)
        {
            TypeName = typeName;
            Type = CorElementType.ELEMENT_TYPE_CLASS;
        }

        internal string TypeName { get; }
        internal List<KeyValuePair<string, CorValue>> Fields { get; } = new List<KeyValuePair<string, CorValue>>();
    }

    public class CorAssemblyEventArgs : EventArgs
    {
        internal CorAssemblyEventArgs(CorAssembly assembly) { Assembly = assembly; }
        public CorAssembly Assembly { get; }
    }

    public class CorModuleEventArgs : EventArgs
    {
        internal CorModuleEventArgs(CorModule module) { Module = module; }
        public CorModule Module { get; }
    }

    /// <summary>Never raised by the simulated debuggee.</summary>
    public class CorLogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Nothing sets these properties, so each stays null or zero.
        /// </summary>
        public CorProcess Process { get; }
        public CorThread Thread { get; }
        public int Level { get; }
        public string LogSwitchName { get; }
        public string Message { get; }
    }

    /// <summary>Never raised by the simulated debuggee.</summary>
    public class CorUpdateModuleSymbolsEventArgs : EventArgs
    {
    }

    public class CorFunctionRemapOpportunityEventArgs : EventArgs
    {
        internal CorFunctionRemapOpportunityEventArgs(CorFunction oldFunction, int oldILOffset, CorThread thread)
        {
            OldFunction = oldFunction;
            OldILOffset = oldILOffset;
            Thread = thread;
        }

        public CorFunction OldFunction { get; }
        public int OldILOffset { get; }
        public CorThread Thread { get; }
        public bool Continue { get; set; }
    }

    public class CorFunctionRemapCompleteEventArgs : EventArgs
    {
        public bool Continue { get; set; }
    }

    public interface ISymbolReader2
    {
        void UpdateSymbolStore(string fileName, IStream stream);
    }
}

namespace Microsoft.DiaSymReader.PortablePdb
{
    using System.Runtime.InteropServices;

    // Stand-in: the package that holds this interface is not served here; only its GUID is used.
    [Guid("7DAC8207-D3AE-4C75-9B67-92801A497D44")]
    public interface IMetadataImport
    {
    }
}

// Stand-in for the CLR debugging engine: it simulates the debuggee and is not the real engine.
// It attaches to a running OS process, reports that process's mapped .dll and .exe files as its
// modules, and runs a simulated thread through the source files that breakpoints name (README.md).
namespace CodemanderDebuggerEngine
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using CorDebugger;

    public class CodemanderDebuggerEngine
    {
        public DebugEngineOptions Options { get; } = new DebugEngineOptions();
        public DebugProcessCollection Processes { get; } = new DebugProcessCollection();

        /// <summary>Attaches to a running OS process; throws when there is none with that id.</summary>
        public DebugProcess Attach(int processId)
        {
            // The OS process is only read, never suspended or debugged, so its own threads run on
            // while the simulated thread stops.
            var osProcess = System.Diagnostics.Process.GetProcessById(processId);
            if (osProcess.HasExited)
                throw new InvalidOperationException("Process " + processId + " has exited.");
            Processes.Active = new DebugProcess(this, osProcess);
            return Processes.Active;
        }
    }

    public class DebugEngineOptions
    {
        public bool StopOnException { get; set; }
        public bool StopOnExceptionEnhanced { get; set; }
    }

    public class DebugProcessCollection
    {
        public DebugProcess Active { get; internal set; }
        public bool HaveActive => Active != null && Active.IsAlive;
    }

    public class CustomPostCallbackEventArgs : EventArgs
    {
        internal CustomPostCallbackEventArgs(ManagedCallbackType callbackType, object callbackArgs)
        {
            CallbackType = callbackType;
            CallbackArgs = callbackArgs;
        }

        public ManagedCallbackType CallbackType { get; }
        public object CallbackArgs { get; }
    }

    /// <summary>
    /// A simulated debuggee. Every callback is raised on one worker thread. A stop leaves the process
    /// stopped until Go, a step or CorProcess.Continue; Stop pauses a running process without a callback.
    /// </summary>
    public class DebugProcess
    {
        private enum Resume { Run, Step, StepOut }

        private readonly CodemanderDebuggerEngine engine;
        private readonly System.Diagnostics.Process osProcess;
        private readonly object sync = new object();
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly List<CorModule> corModules = new List<CorModule>();
        private bool started;
        private bool running;
        private bool exited;
        private bool detached;
        private int lastBreakpointNumber;

        internal DebugProcess(CodemanderDebuggerEngine engine, System.Diagnostics.Process osProcess)
        {
            this.engine = engine;
            this.osProcess = osProcess;
            CorProcess = new CorProcess(this, osProcess.Id);
            var appDomain = new CorAppDomain();
            CorProcess.AppDomains = new List<CorAppDomain> { appDomain };
            // Native modules count too, whereas a managed debugger reports only modules the
            // runtime loads.
            var files = osProcess.Modules.Cast<System.Diagnostics.ProcessModule>().Select(m => m.FileName)
                .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .Distinct();
            foreach (var file in files)
            {
                var assembly = new CorAssembly(file);
                var module = new CorModule(CorProcess, file);
                ((List<CorModule>)assembly.Modules).Add(module);
                ((List<CorAssembly>)appDomain.Assemblies).Add(assembly);
                corModules.Add(module);
                Modules.Add(module);
            }
            Threads = new DebugThreadCollection(new DebugThread(new CorThread(osProcess.Id, appDomain)));
            new Thread(Work) { IsBackground = true, Name = "debuggee " + osProcess.Id }.Start();
        }

        public CorProcess CorProcess { get; }
        public DebugBreakpointCollection Breakpoints { get; } = new DebugBreakpointCollection();
        public DebugThreadCollection Threads { get; }
        public DebugModuleCollection Modules { get; } = new DebugModuleCollection();
        public string SymbolPath { get; set; }
        public int StopCounter { get; private set; }

        public event EventHandler<CustomPostCallbackEventArgs> PostDebugEvent;

        public bool IsAlive { get { lock (sync) return !exited && !detached; } }
        public bool IsRunning { get { lock (sync) return running; } }
        public bool CanExecute() { lock (sync) return !running && !exited && !detached; }
        internal bool HasQueuedCallbacks => work.Count > 0;

        /// <summary>The first Go after the attach delivers the attach-time callbacks.</summary>
        public WaitHandle Go()
        {
            lock (sync)
            {
                if (!started && IsAlive)
                {
                    started = true;
                    running = true;
                    work.Add(ReportAttach);
                }
            }
            // The handle is set once this run's work item ends, even when no breakpoint is hit and
            // the process stays marked running. The real engine signals at the next stop.
            return Start(Resume.Run);
        }

        /// <summary>
        /// Both step kinds go to the next non-blank line of the same file without entering or
        /// leaving calls, and stepNativeCode is ignored. After the last line the step runs to a
        /// breakpoint instead.
        /// </summary>
        public WaitHandle StepOver(bool stepNativeCode) => Start(Resume.Step);
        public WaitHandle StepInto(bool stepNativeCode) => Start(Resume.Step);
        /// <summary>
        /// Steps out by running to the next breakpoint, as Go does, instead of stopping in the
        /// caller.
        /// </summary>
        public WaitHandle StepOut() => Start(Resume.StepOut);

        public void Detach()
        {
            lock (sync)
            {
                detached = true;
                running = false;
                Threads.Active.Leave();
            }
        }

        internal void Pause()
        {
            lock (sync) running = false;
        }

        /// <summary>Ends a stop at a source line, or lets a paused process run on where it was.</summary>
        internal void ContinueFromStop()
        {
            lock (sync)
            {
                if (Threads.Active.Position == null)
                {
                    running = IsAlive;
                    return;
                }
            }
            Start(Resume.Run);
        }

        private WaitHandle Start(Resume how)
        {
            var done = new ManualResetEvent(false);
            lock (sync)
            {
                if (!IsAlive)
                    throw new InvalidOperationException("The process is not alive.");
                if (how != Resume.Run && running)
                    throw new InvalidOperationException("The process is running.");
                var from = Threads.Active.Position;
                running = true;
                Threads.Active.Leave();
                work.Add(() =>
                {
                    try { Advance(from, how); }
                    finally { done.Set(); }
                });
            }
            return done;
        }

        private void Work()
        {
            while (true)
            {
                if (work.TryTake(out Action action, 200))
                {
                    try { action(); }
                    catch (Exception ex) { Console.Error.WriteLine("debuggee stand-in: " + ex.Message); }
                }
                lock (sync)
                {
                    if (detached)
                        return;
                    osProcess.Refresh();
                    if (!osProcess.HasExited)
                        continue;
                    exited = true;
                    running = false;
                    Threads.Active.Leave();
                }
                Post(ManagedCallbackType.OnProcessExit, CorProcess);
                return;
            }
        }

        private void Post(ManagedCallbackType type, object args)
        {
            lock (sync)
                if (detached)
                    return;
            PostDebugEvent?.Invoke(this, new CustomPostCallbackEventArgs(type, args));
        }

        private void ReportAttach()
        {
            Post(ManagedCallbackType.OnCreateProcess, CorProcess);
            var appDomain = Threads.Active.CorThread.AppDomain;
            Post(ManagedCallbackType.OnCreateAppDomain, appDomain);
            foreach (CorAssembly assembly in appDomain.Assemblies)
            {
                Post(ManagedCallbackType.OnAssemblyLoad, new CorAssemblyEventArgs(assembly));
                foreach (CorModule module in assembly.Modules)
                    Post(ManagedCallbackType.OnModuleLoad, new CorModuleEventArgs(module));
            }
            Post(ManagedCallbackType.OnCreateThread, Threads.Active.CorThread);
        }

        private void Advance(MDbgSourcePosition from, Resume how)
        {
            if (from != null && CorProcess.RemapPending)
            {
                CorProcess.RemapPending = false;
                if (Remap(from))
                    return;
            }
            lock (sync)
                if (!running)
                    return;
            if (how == Resume.Step && from != null)
            {
                int next = SourceFile.NextCodeLine(from.Path, from.Line);
                if (next > 0)
                {
                    StopAt(from.Path, next, ManagedCallbackType.OnStepComplete, null);
                    return;
                }
            }
            // Hits are chosen, not reached by running code. The next enabled, bound breakpoint
            // numbered after the last hit is taken, wrapping to the lowest and skipping the
            // current line when another exists. With 1, 2 and 3 and 2 last hit, the order is 3,
            // then 1.
            var candidates = Breakpoints.Cast<DebugBreakpoint>().Where(b => b.Enabled && b.IsBound)
                .OrderBy(b => b.Number <= lastBreakpointNumber ? 1 : 0).ThenBy(b => b.Number).ToList();
            var breakpoint = candidates.FirstOrDefault(b => from == null || b.LineNumber != from.Line || b.FileName != from.Path)
                ?? candidates.FirstOrDefault();
            if (breakpoint == null)
                return;
            lastBreakpointNumber = breakpoint.Number;
            StopAt(breakpoint.FileName, breakpoint.LineNumber, ManagedCallbackType.OnBreakpoint, breakpoint);
        }

        private void StopAt(string path, int line, ManagedCallbackType type, object args)
        {
            var thread = Threads.Active;
            // A stop on a line containing throw is reported as an exception, and unless
            // StopOnException is set the process resumes right after the callback. The runtime
            // raises this only when code really throws.
            string exceptionType = SourceFile.ThrownType(SourceFile.Line(path, line));
            lock (sync)
            {
                if (!running || !IsAlive)
                    return;
                running = false;
                StopCounter++;
                thread.StopAt(new MDbgSourcePosition(path, line), EditableModule(), exceptionType);
            }
            if (exceptionType != null)
            {
                type = ManagedCallbackType.OnException;
                args = new ExceptionThrownStopReason(exceptionType, path, line);
            }
            Post(type, args);
            if (exceptionType != null && !engine.Options.StopOnException)
            {
                lock (sync)
                    if (running || thread.Position == null)
                        return;
                Start(Resume.Run);
            }
        }

        /// <summary>Offers the remap of the active function; true when the handler remapped it.</summary>
        private bool Remap(MDbgSourcePosition from)
        {
            var thread = Threads.Active;
            lock (sync)
            {
                running = false;
                thread.StopAt(from, EditableModule(), null);
            }
            var frame = thread.CurrentFrame;
            CorProcess.RaiseRemapOpportunity(new CorFunctionRemapOpportunityEventArgs(frame.Function.CorFunction, from.Line, thread.CorThread));
            lock (sync)
            {
                if (!frame.CorFrame.Remapped)
                {
                    running = true;
                    thread.Leave();
                    return false;
                }
                StopCounter++;
            }
            CorProcess.RaiseRemapComplete(new CorFunctionRemapCompleteEventArgs());
            return true;
        }

        private CorModule EditableModule() =>
            corModules.FirstOrDefault(m => m.JITCompilerFlags == CorDebugJITCompilerFlags.CompilerEncEnabled) ?? corModules.FirstOrDefault();
    }

    public class MDbgSourcePosition
    {
        internal MDbgSourcePosition(string path, int line)
        {
            Path = path;
            Line = line;
        }

        public string Path { get; }
        public int Line { get; }
    }

    public class DebugModuleCollection
    {
        private readonly Dictionary<CorModule, DebugModule> modules = new Dictionary<CorModule, DebugModule>();

        internal void Add(CorModule module) => modules[module] = new DebugModule(module);

        public DebugModule Lookup(CorModule module) => module != null && modules.TryGetValue(module, out var found) ? found : null;
    }

    public class DebugModule
    {
        private readonly Dictionary<string, int> edits = new Dictionary<string, int>();

        internal DebugModule(CorModule module)
        {
            CorModule = module;
            SymReader = new SymbolReader();
        }

        internal CorModule CorModule { get; }
        public System.Diagnostics.SymbolStore.ISymbolReader SymReader { get; private set; }

        public void UpdateSymbols(System.Diagnostics.SymbolStore.ISymbolReader reader) => SymReader = reader;

        public DebugFunction GetFunction(CorFunction function) => function.Module == CorModule ? function.Function : null;

        public void IncreaseEditsCounter(string path)
        {
            edits.TryGetValue(path, out int count);
            edits[path] = count + 1;
        }
    }

    public class BreakpointLineNumberLocation
    {
        internal BreakpointLineNumberLocation(string fileName, int lineNumber)
        {
            FileName = fileName;
            LineNumber = lineNumber;
        }

        public string FileName { get; }
        public int LineNumber { get; }
    }

    public class BreakpointCollectionChangedEventArgs : EventArgs
    {
        internal BreakpointCollectionChangedEventArgs(DebugBreakpoint breakpoint) { Breakpoint = breakpoint; }
        public DebugBreakpoint Breakpoint { get; }
    }

    public class DebugBreakpointCollection : IEnumerable
    {
        private readonly List<DebugBreakpoint> breakpoints = new List<DebugBreakpoint>();
        private int lastNumber;

        public event EventHandler<BreakpointCollectionChangedEventArgs> AddBreakpoint;
        public event EventHandler<BreakpointCollectionChangedEventArgs> ChangedBreakpoint;

        /// <summary>Bound when the file exists and holds a line that is not blank at that number.</summary>
        public DebugBreakpoint CreateBreakpoint(string fileName, int lineNumber)
        {
            // Binding is fixed here from the file on disk and never changes, whereas a runtime
            // breakpoint binds when its module loads.
            DebugBreakpoint breakpoint;
            lock (breakpoints)
            {
                breakpoint = new DebugBreakpoint(this, ++lastNumber, fileName, lineNumber,
                    !String.IsNullOrWhiteSpace(SourceFile.Line(fileName, lineNumber)));
                breakpoints.Add(breakpoint);
            }
            AddBreakpoint?.Invoke(this, new BreakpointCollectionChangedEventArgs(breakpoint));
            return breakpoint;
        }

        public void DeleteAll()
        {
            lock (breakpoints) breakpoints.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            lock (breakpoints) return breakpoints.ToList().GetEnumerator();
        }

        internal void Remove(DebugBreakpoint breakpoint)
        {
            lock (breakpoints) breakpoints.Remove(breakpoint);
        }

        internal void Changed(DebugBreakpoint breakpoint) => ChangedBreakpoint?.Invoke(this, new BreakpointCollectionChangedEventArgs(breakpoint));
    }

    public class DebugBreakpoint
    {
        private readonly DebugBreakpointCollection owner;
        private bool enabled = true;

        internal DebugBreakpoint(DebugBreakpointCollection owner, int number, string fileName, int lineNumber, bool isBound)
        {
            this.owner = owner;
            Number = number;
            Location = new BreakpointLineNumberLocation(fileName, lineNumber);
            IsBound = isBound;
        }

        public int Number { get; }
        public object Location { get; }
        public bool IsBound { get; }
        internal string FileName => ((BreakpointLineNumberLocation)Location).FileName;
        internal int LineNumber => ((BreakpointLineNumberLocation)Location).LineNumber;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value)
                    return;
                enabled = value;
                owner.Changed(this);
            }
        }

        public void Delete() => owner.Remove(this);
    }

    public class DebuggerErrorStopReason
    {
    }

    public class ExceptionThrownStopReason
    {
        private readonly string exceptionType;
        private readonly string path;
        private readonly int line;

        internal ExceptionThrownStopReason(string exceptionType, string path, int line)
        {
            this.exceptionType = exceptionType;
            this.path = path;
            this.line = line;
        }

        public override string ToString() => "Exception thrown: " + exceptionType + " at " + path + ":" + line;
    }

    public class DebugValueWrongTypeException : Exception
    {
        public DebugValueWrongTypeException(string message) : base(message)
        {
        }
    }

    /// <summary>Not used by the simulated debuggee; NorraVel's IBreakpointParser names it.</summary>
    public interface ISequencePointResolver
    {
    }
}

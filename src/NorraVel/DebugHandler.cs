/*
 * Connects a managed debugger engine to web clients over a SignalR hub. AttachToProcess attaches
 * the engine to a process by id and wires its callbacks. Every debug event and command result
 * becomes a hand-built JSON string broadcast to all hub clients, while DebugMessage takes the
 * clients' JSON commands. Commands step or continue through HandleAction, change breakpoints
 * through HandleBreakpoint, set or expand local variables, and apply edit-and-continue deltas to a
 * project module. The handlers share the attached process, the project-to-assembly name map, the
 * set of expanded variable nodes and the last received action. AttachToProcess must run first,
 * because DebugMessage and the event handlers read process directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.AspNetCore.SignalR;
using System.IO;
using Microsoft.DiaSymReader.PortablePdb;
using System.Diagnostics.SymbolStore;
using System.Runtime.InteropServices.ComTypes;

namespace NorraVel
{
    /// <summary>
    /// Holds at most one attached debugger engine and debuggee process at a time and reports
    /// everything to all connected hub clients rather than to a single connection. The usual access
    /// path is the lazily created Instance; the public constructor also allows a separate handler
    /// with its own hub context.
    /// </summary>
    public class DebugHandler
    {
        /// <summary>
        /// The singleton is built on first access to Instance with whatever
        /// DebugHub.GlobalDebugHubContext holds at that moment. If that context is null then,
        /// BroadcastMessage's null-conditional call makes every broadcast of this instance a silent
        /// no-op for its whole lifetime.
        /// </summary>
        private static readonly Lazy<DebugHandler> _instance =
            new Lazy<DebugHandler>(() => new DebugHandler(DebugHub.GlobalDebugHubContext));

        /// <summary>
        /// Hub context used only by BroadcastMessage; it may be null, in which case nothing is sent
        /// but all debugger work still runs.
        /// </summary>
        private readonly IHubContext<DebugHub> debugHubContext;
        private readonly Timer _timer;

        /// <summary>
        /// Debugger engine created by AttachToProcess; a later attach detaches the active process
        /// of this engine and replaces it with a fresh engine.
        /// </summary>
        private CodemanderDebuggerEngine.CodemanderDebuggerEngine debugger;

        /// <summary>
        /// The attached debuggee, set by AttachToProcess. DebugMessage, the breakpoint helpers and
        /// the callback handlers dereference it directly, so none of them may run before a
        /// successful attach.
        /// </summary>
        private CodemanderDebuggerEngine.DebugProcess process;

        private ManualResetEvent stop;
        private IBreakpointParser m_BreakpointParser;

        /// <summary>
        /// Action names matched with == against the "debugevent" field of incoming JSON, so a
        /// client must send them exactly in this lowercase form; any other spelling or casing
        /// matches no branch and is ignored.
        /// </summary>
        const string ACTION_CONTINUE = "continue";
        const string ACTION_STEP_OVER_NATIVE = "stepovernative";
        const string ACTION_STEP_OVER_SOURCELINES = "stepoversourcelines";
        const string ACTION_STEP_INTO_NATIVE = "stepintonative";
        const string ACTION_STEP_INTO_SOURCELINES = "stepintosourcelines";
        const string ACTION_STEP_OUT = "stepout";
        const string ACTION_ADD_BREAKPIONT = "addbreakpoint";
        const string ACTION_DELETE_BREAKPIONT = "deletebreakpoint";
        const string ACTION_DISABLE_BREAKPIONT = "disablebreakpoint";
        const string ACTION_ENABLE_BREAKPIONT = "enablebreakpoint";
        const string ACTION_CHANGE_VALUE = "changevalue";
        const string ACTION_EXPAND_VAR_NODE = "expandvarnode";
        const string ACTION_CLOSE_VAR_NODE = "closevarnode";
        const string ACTION_SEND_ENC_DELTAS = "senddeltas";

        /// <summary>
        /// Event names used on the way out, when the engine reports that a breakpoint was added to
        /// or changed in the process's collection.
        /// </summary>
        const string ACTION_BREAKPOINT_ADDED = "breakpointadded";
        const string ACTION_BREAKPOINT_CHANGED = "breakpointchanged";

        /// <summary>
        /// ExpressionParser gets a default parser bound to this handler; ChangeVariableValue relies
        /// on it being set, and callers may replace it through the property.
        /// </summary>
        public DebugHandler(IHubContext<DebugHub> debugHubContext)
        {
            this.debugHubContext = debugHubContext;
            ExpressionParser = new DefaultExpressionParser(this);
        }

        public static DebugHandler Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Id of the attached CorProcess, copied after Attach returns; it keeps its last value
        /// after a detach.
        /// </summary>
        public int ProcessId { get; set; }
        MyMetadataReader mdReader = null;
        readonly TimeSpan _updateInterval = TimeSpan.FromMilliseconds(1000);
        readonly Random _updateOrNotRandom = new Random();
        string evinfo = "";
        private string ConnectionId { get; set; }
        /// <summary>
        /// True once Attach has returned; reset to false whenever an existing engine is torn down,
        /// which lets the same call go on to attach again.
        /// </summary>
        private bool attached = false;

        /// <summary>
        /// Symbol search path given to the process; an empty argument to AttachToProcess keeps the
        /// value from the previous call.
        /// </summary>
        private string symbolPath = String.Empty;


        public IBreakpointParser BreakpointParser { get { return m_BreakpointParser; } set { m_BreakpointParser = value; } }
        private IExpressionParser m_ExpressionParser;
        public IExpressionParser ExpressionParser { get { return m_ExpressionParser; } set { m_ExpressionParser = value; } }
        /// <summary>
        /// The most recent "debugevent" value received by DebugMessage, whatever kind it was.
        /// CorProcess_OnFunctionRemapComplete replays it through HandleAction, which acts only on
        /// continue and step actions, so a remap after, say, addbreakpoint replays nothing.
        /// </summary>
        private string lastAction = String.Empty;
        /// <summary>
        /// Maps project file names to the assembly file names they build. OnModuleLoad uses it to
        /// choose which modules get edit-and-continue JIT flags, and senddeltas uses it to find the
        /// module a delta targets.
        /// </summary>
        List<ProjectFileNameToAssemblyFileName> ProjectModuleFileNames = new List<ProjectFileNameToAssemblyFileName>();



        /// <summary>
        /// Dotted full names of complex variables the client has opened, such as "order.Customer".
        /// DumpValue expands only nodes listed here. Entries are added without checking for
        /// duplicates and List.Remove removes one occurrence, so a node opened twice and closed
        /// once stays expanded.
        /// </summary>
        private List<string> ExpandedVariableNodeIdentifiers { get; set; } = new List<string>();

        /// <summary>
        /// Sends the JSON text as the second argument of the client method "broadcastMessage" to
        /// every client. The returned task is not awaited, so the caller continues immediately and
        /// send errors do not reach it.
        /// </summary>
        private void BroadcastMessage(string s)
        {
            debugHubContext?.Clients.All.SendAsync("broadcastMessage", "", s);
        }

        private void SendMessage(object state)
        {

        }

        /// <summary>
        /// Appends one line to a text log passed by reference; for example, starting from an empty
        /// string and adding "Calling debugger.Attach" yields that text followed by a newline.
        /// </summary>
        protected void AddLine(string s, ref string info)
        {
            info = info + s + "\n";
        }

        static void DrainAttach(CodemanderDebuggerEngine.CodemanderDebuggerEngine debugger, CodemanderDebuggerEngine.DebugProcess proc)
        {

        }
        /// <summary>
        /// Turns a callback type into its enum member name for the outgoing JSON. Types without a
        /// case return an empty string, which then shows up as an empty callbackType field in the
        /// postdebugevent message.
        /// </summary>
        public string CallbackTypeToString(CorDebugger.ManagedCallbackType type)
        {
            switch (type)
            {
                case CorDebugger.ManagedCallbackType.OnBreakpoint:
                    return "OnBreakpoint";
                case CorDebugger.ManagedCallbackType.OnStepComplete:
                    return "OnStepComplete";
                case CorDebugger.ManagedCallbackType.OnBreak:
                    return "OnBreak";
                case CorDebugger.ManagedCallbackType.OnException:
                    return "OnException";
                case CorDebugger.ManagedCallbackType.OnEvalComplete:
                    return "OnEvalComplete";
                case CorDebugger.ManagedCallbackType.OnEvalException:
                    return "OnEvalException";
                case CorDebugger.ManagedCallbackType.OnCreateProcess:
                    return "OnCreateProcess";
                case CorDebugger.ManagedCallbackType.OnProcessExit:
                    return "OnProcessExit";
                case CorDebugger.ManagedCallbackType.OnCreateThread:
                    return "OnCreateThread";
                case CorDebugger.ManagedCallbackType.OnThreadExit:
                    return "OnThreadExit";
                case CorDebugger.ManagedCallbackType.OnModuleLoad:
                    return "OnModuleLoad";
                case CorDebugger.ManagedCallbackType.OnModuleUnload:
                    return "OnModuleUnload";
                case CorDebugger.ManagedCallbackType.OnClassLoad:
                    return "OnClassLoad";
                case CorDebugger.ManagedCallbackType.OnClassUnload:
                    return "OnClassUnload";
                case CorDebugger.ManagedCallbackType.OnDebuggerError:
                    return "OnDebuggerError";
                case CorDebugger.ManagedCallbackType.OnLogMessage:
                    return "OnLogMessage";
                case CorDebugger.ManagedCallbackType.OnLogSwitch:
                    return "OnLogSwitch";
                case CorDebugger.ManagedCallbackType.OnCreateAppDomain:
                    return "OnCreateAppDomain";
                case CorDebugger.ManagedCallbackType.OnAppDomainExit:
                    return "OnAppDomainExit";
                case CorDebugger.ManagedCallbackType.OnAssemblyLoad:
                    return "OnAssemblyLoad";
                case CorDebugger.ManagedCallbackType.OnAssemblyUnload:
                    return "OnAssemblyUnload";
                case CorDebugger.ManagedCallbackType.OnControlCTrap:
                    return "OnControlCTrap";
                case CorDebugger.ManagedCallbackType.OnNameChange:
                    return "OnNameChange";
                case CorDebugger.ManagedCallbackType.OnUpdateModuleSymbols:
                    return "OnUpdateModuleSymbols";
                case CorDebugger.ManagedCallbackType.OnFunctionRemapOpportunity:
                    return "OnFunctionRemapOpportunity";
                case CorDebugger.ManagedCallbackType.OnFunctionRemapComplete:
                    return "OnFunctionRemapComplete";
                case CorDebugger.ManagedCallbackType.OnBreakpointSetError:
                    return "OnBreakpointSetError";
                case CorDebugger.ManagedCallbackType.OnException2:
                    return "OnException2";
                case CorDebugger.ManagedCallbackType.OnExceptionUnwind2:
                    return "OnExceptionUnwind2";
                case CorDebugger.ManagedCallbackType.OnMDANotification:
                    return "OnMDANotification";
                case CorDebugger.ManagedCallbackType.OnExceptionInCallback:
                    return "OnExceptionInCallback";
                case CorDebugger.ManagedCallbackType.OnCustomNotification:
                    return "OnCustomNotification";
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Returns a newline-separated log of what happened rather than throwing for the
        /// already-attached case. Tears down any existing engine, creates a new one, sets the
        /// working directory, attaches by pid, wires the breakpoint, post-callback and remap
        /// handlers, resumes the debuggee and then asks the site to start.
        /// </summary>
        public string AttachToProcess(int pid, string exeFilename, string siteUrl, List<ProjectFileNameToAssemblyFileName> projectModuleFileNames, string symbolPath, bool isLocalhost)
        {
            // An empty list keeps the previous mapping, so a re-attach without names reuses the
            // module names from the earlier call.
            if (projectModuleFileNames.Count > 0)
            {
                this.ProjectModuleFileNames = projectModuleFileNames;
            }

            if (!String.IsNullOrEmpty(symbolPath))
            {
                this.symbolPath = symbolPath;
            }

            string info = "";
            // An existing engine is always torn down and attached reset to false, so the block
            // below runs again for any positive pid. The "Is already attached!" branch is
            // therefore reached only when pid is zero or negative.
            if (debugger != null)
            {
                AddLine("Is already attached", ref info);
                if (debugger.Processes.HaveActive)
                {
                    // Breakpoints are deleted while the process is still attached, then it is
                    // stopped and detached, so the old debuggee is left with none of this
                    // handler's breakpoints.
                    debugger.Processes.Active.Breakpoints.DeleteAll();
                    debugger.Processes.Active.CorProcess.Stop(0);
                    debugger.Processes.Active.Detach();
                }
                attached = false;
            }
            if (!attached && pid > 0)
            {

                debugger = new CodemanderDebuggerEngine.CodemanderDebuggerEngine();
                // Both exception stop options are turned off; exceptions still arrive through
                // Process_PostDebugEvent, whose exception branches resume the process when it can
                // execute.
                debugger.Options.StopOnException = false;
                debugger.Options.StopOnExceptionEnhanced = false;

                string workingDir = String.Empty;
                string debuggeeExeWithPath = String.Empty;


                if (isLocalhost)
                {
                    workingDir = @"C:\CloudIDE\Repos\1\2\2\2125\6\1030\demoweb\bin\Debug\PublishOutput";
                }
                else
                {

                    workingDir = @"d:\home\site\wwwroot";
                }
                // The DEBUGGEE_WORKING_DIR environment variable overrides the default picked by
                // isLocalhost. The result becomes the current directory of the whole hosting
                // process, so relative paths anywhere in the host resolve against it afterwards.
                workingDir = System.Environment.GetEnvironmentVariable("DEBUGGEE_WORKING_DIR") ?? workingDir;
                System.IO.Directory.SetCurrentDirectory(workingDir);

                debuggeeExeWithPath = Path.Combine(workingDir, exeFilename);


                AddLine("Calling debugger.Attach", ref info);
                // Attaches by process id; if this throws, the exception leaves AttachToProcess
                // with attached still false and the new engine kept in debugger, so the next call
                // tears it down first.
                process = debugger.Attach(pid);

                attached = true;
                AddLine("Attach success", ref info);

                ProcessId = process.CorProcess.Id;

                DrainAttach(debugger, process);

                // Symbol path is assigned before the process is resumed, so source positions for
                // breakpoints and stack frames can be resolved from the first callback onward.
                process.SymbolPath = this.symbolPath;


                // All handlers are subscribed before Go so that callbacks raised as soon as the
                // debuggee resumes are already reported to clients.
                process.Breakpoints.AddBreakpoint += Breakpoints_AddBreakpoint;
                process.Breakpoints.ChangedBreakpoint += Breakpoints_ChangedBreakpoint;

                process.PostDebugEvent += Process_PostDebugEvent;

                process.CorProcess.OnFunctionRemapOpportunity += CorProcess_OnFunctionRemapOpportunity;
                process.CorProcess.OnFunctionRemapComplete += CorProcess_OnFunctionRemapComplete;

                process.Go();

                // Requests siteUrl plus "/xdebug/start" on a background task and discards the
                // response; an exception there stays inside the task, and AttachToProcess returns
                // its log without waiting for the request.
                Task.Factory.StartNew(() =>
                {

                    System.Net.WebClient wc = new System.Net.WebClient();
                    string urlStarting = siteUrl + "/xdebug/start";
                    wc.DownloadString(urlStarting);
                });
            }
            else
            {
                AddLine("Is already attached!", ref info);
            }

            return info;
        }

        /// <summary>
        /// Runs when the runtime reports that a function remap finished after an edit. It reports
        /// the state, deletes and re-creates every line breakpoint, then replays the last client
        /// action.
        /// </summary>
        private void CorProcess_OnFunctionRemapComplete(object sender, CorDebugger.CorFunctionRemapCompleteEventArgs e)
        {
            bool hasQueuedCallbacksBeforeWeDrain = process.CorProcess.HasQueuedCallbacks(null);

            string info = "{   \"debugevent\": \"" + "CorProcess_OnFunctionRemapComplete" + "\", \"continue?\": \"" + (e.Continue ? "true" : "false") + "\", \"hasQueuedCallbacks?\": \"" + (hasQueuedCallbacksBeforeWeDrain ? "true" : "false") + "\"}";
            this.BroadcastMessage(info);

            // Every breakpoint is deleted and created again from its file and line, so each is
            // bound again against the updated code of the edited function.
            ReApplyAllBreakpoints();

            // Replays the step or continue that was pending before the edit; wait is false so this
            // callback returns without blocking on the step's completion handle.
            HandleAction(lastAction, false);
        }

        /// <summary>
        /// Runs when an edited function can move the thread onto its new version. The active frame
        /// is remapped to the same IL offset, the edit counter for the source file is raised and
        /// cached stacks are dropped; e.Continue is always set at the end.
        /// </summary>
        private void CorProcess_OnFunctionRemapOpportunity(object sender, CorDebugger.CorFunctionRemapOpportunityEventArgs e)
        {
            string info = "{   \"debugevent\": \"" + "CorProcess_OnFunctionRemapOpportunity" + "\"}";
            this.BroadcastMessage(info);

            Console.WriteLine("The debuggee has hit a remap opportunity at: " + e.OldFunction + ":" + e.OldILOffset);
            info = "{   \"debugevent\": \"" + "CorProcess_OnFunctionRemapOpportunity" + "\", \"e.OldFunction\": \"" + e.OldFunction + ":" + e.OldILOffset + "\"}";
            this.BroadcastMessage(info);

            try
            {
                // The new IL offset is the old one unchanged, so a thread stopped at offset 26
                // resumes at offset 26 of the new body. CanSetIP is only reported; RemapFunction
                // is called whatever it returns, and a failure lands in the catch below.
                int remapTo = e.OldILOffset;
                bool canSetIP = e.Thread.ActiveFrame.CanSetIP(remapTo);
                Console.WriteLine("Can set IP to: " + remapTo + " : " + canSetIP.ToString());
                info = "{   \"debugevent\": \"" + "CorProcess_OnFunctionRemapOpportunity" + "\", \"canSetIP?\": \"" + (canSetIP ? "true" : "false") + "\", \"newILOffset\": \"" + remapTo + "\"}";
                this.BroadcastMessage(info);

                e.Thread.ActiveFrame.RemapFunction(remapTo);
                Console.WriteLine("Continuing the debuggee in the updated IL at IL offset: " + remapTo);
                info = "{   \"debugevent\": \"" + "CorProcess_OnFunctionRemapOpportunity" + "\", \"message\": \"Continuing the debuggee in the updated IL at IL offset: " + remapTo + "\", \"newILOffset\": \"" + remapTo + "\"}";
                this.BroadcastMessage(info);

                // The engine's module and function wrappers translate the old IL offset back to a
                // source path, so the per-file edits counter is raised for the file that holds the
                // edited function.
                CodemanderDebuggerEngine.DebugModule debugModule = process.Modules.Lookup(e.OldFunction.Module);
                CodemanderDebuggerEngine.DebugFunction debugFunction = debugModule.GetFunction(e.OldFunction);


                CodemanderDebuggerEngine.MDbgSourcePosition mdbgSourcePosition = debugFunction.GetSourcePositionFromIP(e.OldILOffset);
                debugModule.IncreaseEditsCounter(mdbgSourcePosition.Path);
                // Frames cached before the remap describe the old function body, so all stacks are
                // invalidated and rebuilt on the next read.
                process.Threads.InvalidateAllStacks();
            }
            catch (Exception ex)
            {
                info = "{   \"debugevent\": \"" + "Inside CorProcess_OnFunctionRemapOpportunity, exception: " + "\", \"message\": \"" + StringTools.ToEscapedJsonString(ex.Message) + "\", \"innerexception\": \"" + (ex.InnerException != null ? StringTools.ToEscapedJsonString(ex.InnerException.Message) : "") + "\"}";
                this.BroadcastMessage(info);
            }

            info = "{   \"debugevent\": \"" + "CorProcess_OnFunctionRemapOpportunity" + "\", \"continue?\": \"" + (e.Continue ? "true" : "false") + "\"}";
            this.BroadcastMessage(info);

            // The previous value of Continue is broadcast first; setting it to true afterwards
            // resumes the debuggee whether the remap succeeded or the catch ran.
            e.Continue = true;
        }

        /// <summary>
        /// Central dispatcher invoked after each debugger callback. It first sends a status
        /// snapshot, then acts on the callback type: breakpoints and steps report position, stack
        /// and locals; exceptions and unknown types resume the process; loads, unloads and log
        /// messages are reported. Any failure is caught and broadcast as EXCEPTION IN
        /// POSTDEBUG_EVENT.
        /// </summary>
        private void Process_PostDebugEvent(object sender, CodemanderDebuggerEngine.CustomPostCallbackEventArgs ev)
        {
            string message = String.Empty;
            try
            {
                string type = CallbackTypeToString(ev.CallbackType);

                // Queried before anything else so the reported value describes the callback queue
                // as it was on entry to this handler.
                bool hasQueuedCallbacksBeforeWeDrain = process.CorProcess.HasQueuedCallbacks(null);

                CodemanderDebuggerEngine.DebugThread thread = null;
                CodemanderDebuggerEngine.DebugFrame frame = null;
                string position = String.Empty;
                // If reading the active thread or its frame throws, the failure is swallowed:
                // thread and frame stay null and position stays empty, and later branches check
                // thread or catch the resulting exception.
                try
                {
                    thread = process.Threads.Active;
                    frame = thread.CurrentFrame;
                    position = "Position, function " + frame.Function?.FullName + " in source file:" + thread.CurrentSourcePosition?.Path + ":" + (thread.CurrentSourcePosition?.Line ?? 0);
                }
                catch (Exception)
                {
                }

                try
                {
                    thread = process.Threads.Active;
                    var exception = thread.CurrentException;
                    string exceptionString = String.Empty;
                    if (exception != null)
                    {
                        exceptionString = StringTools.ToEscapedJsonString(exception.ToString());
                    }
                    // The status snapshot carries liveness, running state, whether commands can
                    // execute, queued callbacks, stop counter, current exception, active thread id
                    // and position; if building it throws, nothing is sent for the snapshot.
                    message = "{   \"debugevent\": \"" + "postdebugevent"
                        + "\",  \"callbackType\": \"" + type
                        + "\", \"isAlive\": \"" + (process.IsAlive ? "true" : "false") + "\"" + ", \"isRunning\": \"" + (process.IsRunning ? "true" : "false") + "\"" + ", \"canExecute\": \"" + (process.CanExecute() ? "true" : "false") + "\"" + ", \"hasQueuedCallbacks\": \"" + (hasQueuedCallbacksBeforeWeDrain ? "true" : "false") + "\"" + ", \"stopCounter\": \"" + process.StopCounter.ToString() + " \"" + ", \"currentException\": \"" + exceptionString + " \"" + ", \"activeThread\": \"" + thread.Id + " \"" + ", \"currentPosition\": \"" + StringTools.ToEscapedJsonString(position) + " \"}";
                    this.BroadcastMessage(message);
                }
                catch (Exception)
                {
                }


                // Breakpoint hits and completed steps share one path: position, full stack and
                // locals go to clients. This branch does not continue the process, unlike the
                // exception branches, so the debuggee stays stopped until a client sends an
                // action.
                if ((ev.CallbackType == CorDebugger.ManagedCallbackType.OnBreakpoint) || (ev.CallbackType == CorDebugger.ManagedCallbackType.OnStepComplete))
                {
                    message = "{   \"debugevent\": \"" + "BREAKPOINT!!" + "\"}";
                    this.BroadcastMessage(message);
                    try
                    {
                        Console.WriteLine("Breakpoint is thrown: at function " + frame.Function?.FullName + " in source file:" + thread.CurrentSourcePosition?.Path + ":" + (thread.CurrentSourcePosition?.Line ?? 0));
                        // line is written as a bare JSON number and is 0 when no source position
                        // is known; a missing path concatenates as an empty string inside the
                        // quotes.
                        message = "{\n  \"debugevent\": \"breakpoint\", \"function\": \"" + frame.Function?.FullName + "\", \"path\": \"" + (thread.CurrentSourcePosition?.Path != null ? StringTools.ToEscapedJsonString(thread.CurrentSourcePosition.Path) : null) + "\", \"line\": " + (thread.CurrentSourcePosition?.Line ?? 0) + "}";
                        this.BroadcastMessage(message);
                        // The frame array is built by hand: each frame object ends with ",\n" and
                        // TrimEnd strips the trailing commas and newlines. With no frames, "[\n"
                        // trims to "[" and the closing bracket gives "[]". Frames without a source
                        // position report an empty path and line -1.
                        string temp = "[\n";
                        foreach (CodemanderDebuggerEngine.DebugFrame frame2 in thread.Frames)
                        {
                            temp += "{\n";
                            temp += "\"isInfoOnly\": \"" + (frame2.IsInfoOnly ? "1" : "0") + "\"\n" +
                                    ", \"isManaged\": \"" + (frame2.IsManaged ? "1" : "0") + "\"\n" +
                                    ", \"function\": \"" + (frame2.Function != null ? frame2.Function.FullName : "") + "\"\n" +
                                    ", \"path\": \"" + (frame2.SourcePosition != null ? StringTools.ToEscapedJsonString(frame2.SourcePosition.Path) : "") + "\"\n" +
                                    ", \"line\": " + (frame2.SourcePosition != null ? frame2.SourcePosition.Line.ToString() : "-1") +
                                    "\n},\n";
                        }
                        temp = temp.TrimEnd(new Char[] { ',', '\n' });
                        temp += "]";

                        string message2 = "{\n  \"debugevent\": \"stacktrace\"\n" +
                        ", \"frames\" : " + temp +
                        "\n}\n";
                        
                        this.BroadcastMessage(message2);

                        // Locals are sent after the stack so clients receive position, frames and
                        // variables in that order for the same stop.
                        BroadCastLocalVars();
                    }
                    catch (Exception ex)
                    {
                        // Any failure while inspecting the stop is added to the evinfo text and
                        // broadcast; the process is neither resumed nor stopped here.
                        AddLine("Breakpoint is thrown, but can't inspect it.", ref this.evinfo);
                        message = "{\n  \"debugevent\": \"breakpoint exception\", \"message\": \"" + StringTools.ToEscapedJsonString(ex.Message) + "\", \"innerexception\": \"" + (ex.InnerException != null ? StringTools.ToEscapedJsonString(ex.InnerException.Message) : "") + "\"}";
                        this.BroadcastMessage(message);
                    }
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnException)
                {
                    // The as-cast yields null for other argument types, leaving the message empty;
                    // the exception value comes from the thread captured in the snapshot and is
                    // skipped when that thread is null.
                    var e = ev.CallbackArgs as CodemanderDebuggerEngine.ExceptionThrownStopReason;
                    CodemanderDebuggerEngine.DebugValue exception = null;
                    if (thread != null)
                        exception = thread.CurrentException;
                    string str = String.Empty;
                    string mdgbvalue = String.Empty;
                    if (e != null)
                    {
                        str = StringTools.ToEscapedJsonString(e.ToString());
                    }
                    if (exception != null)
                    {
                        mdgbvalue = StringTools.ToEscapedJsonString(exception.ToString());
                    }
                    message = "{   \"debugevent\": \"" + "exception" + "\", \"message\": \"" + str + "\", \"mdgbvalue ex\": \"" + mdgbvalue + "\"}";
                    this.BroadcastMessage(message);
                    // The process is continued only when CanExecute allows it, so the debuggee is
                    // not left stopped by exceptions, in line with the stop-on-exception options
                    // turned off at attach.
                    if (process.CanExecute())
                    {
                        message = "{   \"debugevent\": \"" + "exception, trying process.CorProcess.Continue" + "\", \"message\": \"" + str + "\", \"mdgbvalue ex\": \"" + mdgbvalue + "\"}";
                        this.BroadcastMessage(message);
                        process.CorProcess.Continue(false);
                    }
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnException2)
                {
                    // Same handling as OnException, reported under the event name exception2.
                    var e = ev.CallbackArgs as CodemanderDebuggerEngine.ExceptionThrownStopReason;
                    CodemanderDebuggerEngine.DebugValue exception = null;
                    if (thread != null)
                        exception = thread.CurrentException;
                    string str = String.Empty;
                    string mdgbvalue = String.Empty;
                    if (e != null)
                    {
                        str = StringTools.ToEscapedJsonString(e.ToString());
                    }
                    if (exception != null)
                    {
                        mdgbvalue = StringTools.ToEscapedJsonString(exception.ToString());
                    }
                    message = "{   \"debugevent\": \"" + "exception2" + "\", \"message\": \"" + str + "\", \"mdgbvalue ex\": \"" + mdgbvalue + "\"}";
                    this.BroadcastMessage(message);
                    if (process.CanExecute())
                    {
                        message = "{   \"debugevent\": \"" + "exception2, trying process.CorProcess.Continue" + "\", \"message\": \"" + str + "\", \"mdgbvalue ex\": \"" + mdgbvalue + "\"}";
                        this.BroadcastMessage(message);
                        process.CorProcess.Continue(false);
                    }
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnDebuggerError)
                {
                    message = "{   \"debugevent\": \"" + "OnDebuggerError" + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnCreateProcess)
                {
                    message = "{   \"debugevent\": \"" + "OnCreateProcess" + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnProcessExit)
                {
                    message = "{   \"debugevent\": \"" + "OnProcessExit" + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnCreateThread)
                {
                    message = "{   \"debugevent\": \"" + "OnCreateThread" + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnThreadExit)
                {
                    message = "{   \"debugevent\": \"" + "OnThreadExit" + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnAssemblyLoad)
                {
                    // Direct casts: arguments of another type throw InvalidCastException, which
                    // the outer catch turns into an EXCEPTION IN POSTDEBUG_EVENT message.
                    var e = (CorDebugger.CorAssemblyEventArgs)ev.CallbackArgs;
                    message = "{   \"debugevent\": \"" + "OnAssemblyLoad" + "\", \"assembly\": \"" + StringTools.ToEscapedJsonString(e.Assembly.Name) + "\"}";
                    this.BroadcastMessage(message);
                    
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnModuleLoad)
                {
                    var e = (CorDebugger.CorModuleEventArgs)ev.CallbackArgs;
                    // Only the file name part is compared, exactly and case-sensitively, with each
                    // AssemblyFileName; for example, a module path ending in bin\App.dll gives
                    // App.dll. Modules not named in ProjectModuleFileNames keep their default JIT
                    // flags, so only project modules get the edit-and-continue flag set here.
                    string moduleFilename = Path.GetFileName(e.Module.Name);
                    message = "{   \"debugevent\": \"" + "OnModuleLoad" + "\", \"module\": \"" + StringTools.ToEscapedJsonString(e.Module.Name) + "\"}";
                    this.BroadcastMessage(message);

                    
                    // Enable edit & continue only for modules that are in presnt in project
                    if ( ProjectModuleFileNames.Any (a => a.AssemblyFileName == moduleFilename ))
                    {
                            message = "{   \"debugevent\": \"" + "Enabling JIT ENC for module" + "\", \"module\": \"" + StringTools.ToEscapedJsonString(e.Module.Name) + "\"}";
                            this.BroadcastMessage(message);
                            e.Module.JITCompilerFlags = CorDebugger.CorDebugJITCompilerFlags.CompilerEncEnabled;
                            message = "{   \"debugevent\": \"" + "JIT ENC was enabled for module" + "\", \"module\": \"" + StringTools.ToEscapedJsonString(e.Module.Name) + "\"}";
                            this.BroadcastMessage(message);
                    }
                   
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnAssemblyUnload)
                {
                    var e = (CorDebugger.CorAssemblyEventArgs)ev.CallbackArgs;
                    message = "{   \"debugevent\": \"" + "OnAssemblyUnload" + "\", \"assembly\": \"" + StringTools.ToEscapedJsonString(e.Assembly.Name) + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnModuleUnload)
                {
                    var e = (CorDebugger.CorModuleEventArgs)ev.CallbackArgs;
                    message = "{   \"debugevent\": \"" + "OnModuleUnload" + "\", \"module\": \"" + StringTools.ToEscapedJsonString(e.Module.Name) + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnLogMessage)
                {
                    // processId, threadId and level are written as bare JSON numbers and
                    // logSwitchName is inserted without escaping. A message containing the longer
                    // telemetry marker is checked first, because it also contains the shorter one;
                    // in both marker cases the marker is put in quotes and the whole text is
                    // spliced in unescaped, while other messages go into an escaped message field.
                    var e = (CorDebugger.CorLogMessageEventArgs)ev.CallbackArgs;
                    message = "{   \"debugevent\": \"" + "OnLogMessage" + "\", \"processId\": " + e.Process.Id + ", \"threadId\": " + e.Thread.Id + ", \"level\": " + e.Level + ", \"logSwitchName\": \"" + e.LogSwitchName + "\"";
                    if (e.Message.Contains("Application Insights Telemetry (unconfigured)"))
                    {
                        string temp = e.Message.Replace("Application Insights Telemetry (unconfigured)", "\"Application Insights Telemetry (unconfigured)\"");
                        message += ", " + temp;
                    }
                    else if (e.Message.Contains("Application Insights Telemetry"))
                    {
                        string temp = e.Message.Replace("Application Insights Telemetry", "\"Application Insights Telemetry\"");
                        message += ", " + temp;
                    }
                    else
                    {
                        message += ", \"message\": \"" + StringTools.ToEscapedJsonString(e.Message) + "\"";
                    }
                    message += "}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnUpdateModuleSymbols)
                {
                    var e = (CorDebugger.CorUpdateModuleSymbolsEventArgs)ev.CallbackArgs;
                    message = "{   \"debugevent\": \"" + "OnUpdateModuleSymbols!!" + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnFunctionRemapOpportunity)
                {
                    message = "{   \"debugevent\": \"" + "OnFunctionRemapOpportunity!!" + "\"}";
                    this.BroadcastMessage(message);
                }
                else if (ev.CallbackType == CorDebugger.ManagedCallbackType.OnFunctionRemapComplete)
                {
                    message = "{   \"debugevent\": \"" + "OnFunctionRemapComplete!!" + "\"}";
                    this.BroadcastMessage(message);
                }
                else
                {
                    message = "{   \"debugevent\": \"" + "Inside else block in post in Process_PostDebugEvent" + "\"}";
                    this.BroadcastMessage(message);
                    type = CallbackTypeToString(ev.CallbackType);
                    message = "{   \"debugevent\": \"" + type + "\"}";
                    this.BroadcastMessage(message);

                    if (process.CanExecute())
                    {
                        message = "{   \"debugevent\": \"" + "Before process.Go in else block in post in Process_PostDebugEvent" + "\"}";
                        this.BroadcastMessage(message);
                        process.CorProcess.Continue(false);
                        message = "{   \"debugevent\": \"" + "After process.Go in else block in post in Process_PostDebugEvent" + "\"}";
                        this.BroadcastMessage(message);
                    }
                    message = "{   \"debugevent\": \"" + "End of else block in post in Process_PostDebugEvent" + "\"}";
                    this.BroadcastMessage(message);
                }
            }
            catch (Exception ex)
            {
                message = "{\n  \"debugevent\": \"" + "EXCEPTION IN POSTDEBUG_EVENT" + "\", \"message\": \"" + StringTools.ToEscapedJsonString(ex.Message) + "\", \"innerexception\": \"" +
                      (ex.InnerException != null ? StringTools.ToEscapedJsonString(ex.InnerException.Message) : "") + "\"}";
                this.BroadcastMessage(message);
            }
        }

        /// <summary>
        /// Sends the current frame's locals as a tree. Each local is converted by DumpValue with
        /// maxdepth 0 and expand-only mode, so clients get the top-level values plus the children
        /// of nodes they have opened. Any failure, including a missing active thread, is broadcast
        /// as EXCEPTION IN BROADCASTLOCALVARS.
        /// </summary>
        private void BroadCastLocalVars()
        {
            CodemanderDebuggerEngine.DebugThread thread = null;
            CodemanderDebuggerEngine.DebugFrame frame = null;
            string position = String.Empty;
            // A failure here leaves thread null; the next block then throws on thread.CorThread
            // and reports the error instead of sending locals.
            try
            {
                thread = process.Threads.Active;
                frame = thread.CurrentFrame;
                position = "Position, function " + frame.Function?.FullName + " in source file:" + thread.CurrentSourcePosition?.Path + ":" + (thread.CurrentSourcePosition?.Line ?? 0);
            }
            catch (Exception)
            {
            }

            CorDebugger.CorAppDomain corAppDomain;
            CorDebugger.CorEval corEval;
            string message = String.Empty;
            try
            {
                corAppDomain = thread.CorThread.AppDomain;
                corEval = thread.CorThread.CreateEval();

                CodemanderDebuggerEngine.DebugValue[] localVariables;
                localVariables = thread.CurrentFrame.Function.GetActiveLocalVarsCodemanderTest(process, thread.CurrentFrame);

                // With depth and maxdepth both 0, the depth test in DumpValue is never true, so
                // expansion happens only for names in ExpandedVariableNodeIdentifiers. Node
                // identifiers are positional: locals get "0", "1", and so on, and the second field
                // of local "1" gets "1.1".
                int depth = 0;
                int maxdepth = 0;
                bool expandOnlyExpandedClientVarNodes = true;

                
                List<VariableEx> local_vars = new List<VariableEx>();
                int nodeIdentifierCounter = 0;
                foreach (CodemanderDebuggerEngine.DebugValue variable in localVariables)
                {
                    local_vars.Add(DumpValue(variable, depth, maxdepth, nodeIdentifierCounter.ToString(), "", expandOnlyExpandedClientVarNodes));
                    nodeIdentifierCounter++;
                }

     

                // The serialized list is spliced as raw JSON into the hand-built envelope, so the
                // localvars field holds an array rather than a string.
                string temp = Newtonsoft.Json.JsonConvert.SerializeObject(local_vars) + "\n";
                string message2 = "{\n  \"debugevent\": \"localvars\"\n" +
                ", \"localvars\" : " + temp +
                "\n}\n";
                this.BroadcastMessage(message2);

            }
            catch (Exception ex)
            {
                message = "{\n  \"debugevent\": \"" + "EXCEPTION IN BROADCASTLOCALVARS" + "\", \"message\": \"" + StringTools.ToEscapedJsonString(ex.Message) + "\", \"innerexception\": \"" +
                    (ex.InnerException != null ? StringTools.ToEscapedJsonString(ex.InnerException.Message) : "") + "\"}";
                this.BroadcastMessage(message);
            }
        }


        /// <summary>
        /// Performs only continue and step actions and ignores every other action, which lets
        /// DebugMessage pass every message through here. Each action needs a non-null, live
        /// process. With wait true, the call blocks on the handle returned by the step until it
        /// signals; continue never waits.
        /// </summary>
        public void HandleAction(string action, bool wait)
        {
            if (action == ACTION_CONTINUE)
            {
                if (process != null && process.IsAlive)
                {
                    process.Go();
                }
            }
            else if (action == ACTION_STEP_OVER_NATIVE)
            {
                if (process != null && process.IsAlive)
                {
                    // The native variants pass true and the source-line variants false to the same
                    // engine step calls.
                    bool stepNativeCode = true;
                    if (wait)
                        process.StepOver(stepNativeCode).WaitOne();
                    else
                        process.StepOver(stepNativeCode);
                }
            }
            else if (action == ACTION_STEP_OVER_SOURCELINES)
            {
                if (process != null && process.IsAlive)
                {
                    string message = "{   \"debugevent\": \"Inside DebugMessage, calling process.StepOver(stepNativeCode);" + "\", \"action\": \"" + action + "\", \"isRunning?\": \"" + process.IsRunning.ToString() + "\"}";
                    this.BroadcastMessage(message);
                    bool stepNativeCode = false;
                    if (wait)
                        process.StepOver(stepNativeCode).WaitOne();
                    else
                        process.StepOver(stepNativeCode);
                }
            }
            else if (action == ACTION_STEP_INTO_NATIVE)
            {
                if (process != null && process.IsAlive)
                {
                    bool stepNativeCode = true;
                    if (wait)
                        process.StepInto(stepNativeCode).WaitOne();
                    else
                        process.StepInto(stepNativeCode);
                }
            }
            else if (action == ACTION_STEP_INTO_SOURCELINES)
            {
                if (process != null && process.IsAlive)
                {
                    bool stepNativeCode = false;
                    if (wait)
                        process.StepInto(stepNativeCode).WaitOne();
                    else
                        process.StepInto(stepNativeCode);
                }
            }
            else if (action == ACTION_STEP_OUT)
            {
                if (process != null && process.IsAlive)
                {
                    if (wait)
                        process.StepOut().WaitOne();
                    else
                        process.StepOut();
                }
            }
        }
        /// <summary>
        /// Entry point for client commands, called with a JSON string whose "debugevent" field
        /// names the action. It records lastAction, sends status and always passes the action to
        /// HandleAction first, then handles breakpoint, variable, tree-node and delta actions. It
        /// must only be called after AttachToProcess has set process.
        /// </summary>
        public void DebugMessage(string message)
        {
            // JToken.Parse throws on malformed JSON and the exception reaches the caller; a
            // missing "debugevent" field gives a null action that matches no branch.
            Newtonsoft.Json.Linq.JToken jsonobject = Newtonsoft.Json.Linq.JToken.Parse(message);
            string action = (string)jsonobject["debugevent"];
            this.lastAction = action;
            string sm = String.Empty;
            sm = "{   \"debugevent\": \"" + "Inside DebugMessage" + "\", \"action\": \"" + action + "\"}";
            this.BroadcastMessage(sm);

            bool hasQueuedCallbacksBeforeWeDrain = process.CorProcess.HasQueuedCallbacks(null);
            sm = "{   \"debugevent\": \"" + "DebugMessage: drain complete" + "\", \"action\": \"" + action + "\"}";
            this.BroadcastMessage(sm);

            CodemanderDebuggerEngine.DebugThread thread = null;
            CodemanderDebuggerEngine.DebugFrame frame = null;
            string position = String.Empty;
            try
            {
                thread = process.Threads.Active;
                frame = thread.CurrentFrame;
                position = "Position, function " + frame.Function?.FullName + " in source file:" + thread.CurrentSourcePosition?.Path + ":" + (thread.CurrentSourcePosition?.Line ?? 0);
            }
            catch (Exception)
            {
            }


            try
            {
                thread = process.Threads.Active;
                var exception = thread.CurrentException;
                string exceptionString = String.Empty;
                if (exception != null)
                {
                    exceptionString = StringTools.ToEscapedJsonString(exception.ToString());
                }

                sm = "{   \"debugevent\": \"" + "message received from Codemander to debugger" + "\", \"action\": \"" + action + "\""
                    + ", \"isAlive\": \"" + (process.IsAlive ? "true" : "false") + "\"" + ", \"isRunning\": \"" + (process.IsRunning ? "true" : "false") + "\"" + ", \"canExecute\": \"" + (process.CanExecute() ? "true" : "false") + "\"" + ", \"hasQueuedCallbacks\": \"" + (hasQueuedCallbacksBeforeWeDrain ? "true" : "false") + "\"" + ", \"stopCounter\": \"" + process.StopCounter.ToString() + " \"" + ", \"currentException\": \"" + exceptionString + " \"" + ", \"activeThread\": \"" + thread.Id + " \"" + ", \"currentPosition\": \"" + StringTools.ToEscapedJsonString(position) + " \"}";
                this.BroadcastMessage(sm);
            }
            catch (Exception)
            { }


            // Called for every message; non-stepping actions fall through HandleAction unchanged.
            // With wait true, a step command returns from DebugMessage only after the step has
            // completed.
            HandleAction(action, true);
            if (action == ACTION_ADD_BREAKPIONT)
            {
                string fullFilePath = (string)jsonobject["fullFilePath"];
                string projectFile = (string)jsonobject["projectFile"];
                string file = (string)jsonobject["file"];
                // The explicit int casts throw when line or column is missing or not numeric, and
                // no catch in DebugMessage handles that.
                int line = (int)jsonobject["line"];
                int column = (int)jsonobject["column"];
                this.AddBreakpoint(process, fullFilePath, projectFile, file, line, column);
            }
            else if (action == ACTION_DELETE_BREAKPIONT)
            {
                string fullFilePath = (string)jsonobject["fullFilePath"];
                string projectFile = (string)jsonobject["projectFile"];
                string file = (string)jsonobject["file"];
                int line = (int)jsonobject["line"];
                int column = (int)jsonobject["column"];
                this.DeleteBreakpoint(process, fullFilePath, projectFile, file, line, column);
            }
            else if (action == ACTION_DISABLE_BREAKPIONT)
            {
                string fullFilePath = (string)jsonobject["fullFilePath"];
                string projectFile = (string)jsonobject["projectFile"];
                string file = (string)jsonobject["file"];
                int line = (int)jsonobject["line"];
                int column = (int)jsonobject["column"];
                this.DisableBreakpoint(process, fullFilePath, projectFile, file, line, column);
            }
            else if (action == ACTION_ENABLE_BREAKPIONT)
            {
                string fullFilePath = (string)jsonobject["fullFilePath"];
                string projectFile = (string)jsonobject["projectFile"];
                string file = (string)jsonobject["file"];
                int line = (int)jsonobject["line"];
                int column = (int)jsonobject["column"];
                this.EnableBreakpoint(process, fullFilePath, projectFile, file, line, column);
            }

            else if (action == ACTION_CHANGE_VALUE)
            {
                string name = (string)jsonobject["name"];
                string value = (string)jsonobject["value"];
                // Only the exact string "true" counts; any other value or a missing field means
                // the variable is treated as not async.
                bool isAsyncLocalVariable = ( (string)jsonobject["isAsync"] == "true");
                this.ChangeVariableValue(process, name, value, isAsyncLocalVariable);
            }
            else if (action == ACTION_EXPAND_VAR_NODE)
            {
                string nodeIdentifier = (string)jsonobject["nodeidentifier"];
                // Expanding and closing only update the set of open node names; the full locals
                // tree is then rebuilt and sent again, so clients replace their whole view.
                ExpandedVariableNodeIdentifiers.Add(nodeIdentifier);
                this.BroadCastLocalVars();

            }
            else if (action == ACTION_CLOSE_VAR_NODE)
            {
                string nodeIdentifier = (string)jsonobject["nodeidentifier"];
                ExpandedVariableNodeIdentifiers.Remove(nodeIdentifier);
                this.BroadCastLocalVars();
            }
            else if (action == ACTION_SEND_ENC_DELTAS)
            {
                // Applies an edit-and-continue delta made of three base64 strings: metadata, IL
                // and portable PDB. The steps are decode, resolve the target module through the
                // project-to-assembly map, stop the process if it is running, apply metadata and
                // IL, update symbols, and resume only if it was running before.
                sm = "{   \"debugevent\": \"Inside DebugMessage, received deltas" + "\"}";
                this.BroadcastMessage(sm);
                string fullFilePath = (string)jsonobject["fullFilePath"];
                string projectFile = (string)jsonobject["projectFile"];
                string file = (string)jsonobject["file"];
                string metadataString= (string)jsonobject["metadataString"];
                string ilString = (string)jsonobject["ilString"];
                string pdbString = (string)jsonobject["pdbString"];
                sm = "{   \"debugevent\": \"Inside DebugMessage, delta string lengths: " + "\", \"metadataString\": \"" + metadataString.Length + "\", \"ilString\": \"" + ilString.Length + "\", \"pdbString\": \"" + pdbString.Length + "\"}";
                this.BroadcastMessage(sm);

                // FromBase64String throws FormatException on invalid text; decoding happens before
                // the try, so that exception reaches the caller.
                byte[] deltaMetadataBytes = System.Convert.FromBase64String(metadataString);
                byte[] deltaILBytes = System.Convert.FromBase64String(ilString);
                byte[] deltaPdbBytes = System.Convert.FromBase64String(pdbString);
                sm = "{   \"debugevent\": \"Inside DebugMessage, delta byte array lengths: " + "\", \"metadataBytes\": \"" + deltaMetadataBytes.Length + "\", \"ilBytes\": \"" + deltaILBytes.Length + "\", \"pdbBytes\": \"" + deltaPdbBytes.Length + "\", \"file\": \"" + file + "\"}";
                this.BroadcastMessage(sm);
                string projectFilename = Path.GetFileName(projectFile);
                // The project path is reduced to its file name and looked up in the map; for
                // example, a path ending in Web.csproj maps to the AssemblyFileName stored for
                // Web.csproj. An unmapped project gives null, and the EndsWith call below then
                // throws inside the try and is reported as a delta exception.
                string assemblyFilename = ProjectModuleFileNames.FirstOrDefault(a => a.ProjectFileName == projectFilename)?.AssemblyFileName;
                try
                {
                    sm = "{   \"debugevent\": \"Inside DebugMessage, about to apply deltas : " + "\", \"assemblyFilename\": \"" + assemblyFilename + "\"}";
                    this.BroadcastMessage(sm);


                    // Single requires exactly one app domain in the debuggee; zero or several
                    // throw InvalidOperationException, which is caught and reported.
                    var corAppDomain = process.CorProcess.AppDomains.Cast<CorDebugger.CorAppDomain>().Single();

                    // Lists every assembly and module name to clients so a failed lookup below can
                    // be matched against what is loaded.
                    foreach (CorDebugger.CorAssembly assembly in corAppDomain.Assemblies.Cast<CorDebugger.CorAssembly>().ToList())
                    {
                        sm = "{   \"debugevent\": \"" + "Assembly:" + "\", \"assembly\": \"" + StringTools.ToEscapedJsonString(assembly.Name) + "\"}";
                        this.BroadcastMessage(sm);
                        foreach (CorDebugger.CorModule assemblyModule in assembly.Modules.Cast<CorDebugger.CorModule>().ToList())
                        {
                            sm = "{   \"debugevent\": \"" + "Module:" + "\", \"module\": \"" + StringTools.ToEscapedJsonString(assemblyModule.Name) + "\"}";
                            this.BroadcastMessage(sm);
                        }
                    }

                    sm = "{   \"debugevent\": \"Inside DebugMessage, before getting assembly." + "\"}";
                    this.BroadcastMessage(sm);
                    // Assembly names are matched by suffix, so exactly one loaded assembly may end
                    // with the mapped file name; no match, or two names ending with the same text,
                    // makes Single throw.
                    var projectAssembly = corAppDomain.Assemblies.Cast<CorDebugger.CorAssembly>()
                                     .Where(n => n.Name.EndsWith(assemblyFilename))
                                     .Single();

                    sm = "{   \"debugevent\": \"Inside DebugMessage, before getting module." + "\"}";
                    this.BroadcastMessage(sm);
                    // The target assembly must contain exactly one module; deltas are applied to
                    // that module.
                    var module = projectAssembly.Modules.Cast<CorDebugger.CorModule>()
                                     .Single();
                    CodemanderDebuggerEngine.DebugModule debugModule = process.Modules.Lookup(module);

                    // The name check is reported only; the code continues with the module either
                    // way.
                    if ( module.Name.Contains(assemblyFilename))
                    {
                        sm = "{   \"debugevent\": \"Inside DebugMessage, found module " + assemblyFilename + "\"}";
                        this.BroadcastMessage(sm);
                    }
                    else
                    {
                        sm = "{   \"debugevent\": \"Inside DebugMessage, did not find module " + assemblyFilename + "\"}";
                        this.BroadcastMessage(sm);
                    }

                    sm = "{   \"debugevent\": \"Inside DebugMessage, before GetMetaDataInterface." + "\"}";
                    this.BroadcastMessage(sm);
                    object objMetadataImport = module.GetMetaDataInterface(typeof(IMetadataImport).GUID);
                    sm = "{   \"debugevent\": \"Inside DebugMessage, aftert GetMetaDataInterface." + "\"}";
                    this.BroadcastMessage(sm);

                    // stop the debuggee thread
                    bool wasRunning = process.IsRunning;
                    // wasRunning is captured before stopping so that only a process this method
                    // stopped is resumed afterwards. Stop is called with an infinite timeout, so
                    // the call waits until the process has stopped.
                    if (process.IsRunning)
                    {
                        sm = "{   \"debugevent\": \"Inside DebugMessage, about to apply deltas, stopping process : " + "\"}";
                        this.BroadcastMessage(sm);
                        process.CorProcess.Stop(Timeout.Infinite);
                    }

                    sm = "{   \"debugevent\": \"Inside DebugMessage, before ApplyChanges." + "\"}";
                    this.BroadcastMessage(sm);

                    // Metadata and IL deltas are applied together while the process is stopped;
                    // symbols are updated only after this succeeds, so a failed apply leaves the
                    // symbol reader as it was.
                    module.ApplyChanges(deltaMetadataBytes, deltaILBytes);
                    sm = "{   \"debugevent\": \"Inside DebugMessage, after ApplyChanges." + "\"}";
                    this.BroadcastMessage(sm);

                    // update the debuggee symbol store
                    if (deltaPdbBytes != null)
                    {
                        sm = "{   \"debugevent\": \"Inside DebugMessage, before updating symbol store." + "\"}";
                        this.BroadcastMessage(sm);

                        // FromBase64String never returns null, so this block runs for every delta,
                        // with an empty stream when pdbString is empty. The PDB bytes are wrapped
                        // as a COM IStream and passed to the symbol reader's UpdateSymbolStore;
                        // the module is then given the updated reader so source positions reflect
                        // the edit.
                        ISymbolReader symReader = debugModule.SymReader;
                        MemoryStream memStream = new MemoryStream(deltaPdbBytes);
                        ManagedIStream stream = new ManagedIStream(memStream);

                        sm = "{   \"debugevent\": \"Inside DebugMessage, before calling UpdateSymbolStore" + "\"}";
                        this.BroadcastMessage(sm);

                        ((CorDebugger.ISymbolReader2)symReader).UpdateSymbolStore(null, stream);

                        // update the debugger's symbol reader
                        debugModule.UpdateSymbols(symReader);

                        sm = "{   \"debugevent\": \"Inside DebugMessage, symbol store updated successfully." + "\"}";
                        this.BroadcastMessage(sm);
                    }

                    // A process that was already stopped, for example at a breakpoint, stays
                    // stopped after the delta; only one stopped here is continued.
                    if (wasRunning)
                    {
                        sm = "{   \"debugevent\": \"Inside DebugMessage, deltas applied, continuing process." + "\"}";
                        this.BroadcastMessage(sm);
                        process.CorProcess.Continue(false);
                    }

                    sm = "{   \"debugevent\": \"Inside DebugMessage, deltas successfully applied." + "\"}";
                    this.BroadcastMessage(sm);
                }
                catch (Exception ex)
                {
                    sm = "{   \"debugevent\": \"Inside DebugMessage, delta exception: " + "\", \"message\": \"" + StringTools.ToEscapedJsonString(ex.Message) + "\", \"innerexception\": \"" + (ex.InnerException != null ? StringTools.ToEscapedJsonString(ex.InnerException.Message) : "") + "\"}";
                    this.BroadcastMessage(sm);
                }
            }
        }

        /// <summary>
        /// Converts one debugger value into a VariableEx node, recursing into fields.
        /// nodeIdentifier is positional and FullNodeNameIdentifier is built from names: a local
        /// order with fields Id and Customer gives nodes "0", "0.0", "0.1" and names "order",
        /// "order.Id", "order.Customer". Only complex non-array values can get Fields.
        /// </summary>
        private VariableEx DumpValue(CodemanderDebuggerEngine.DebugValue variable, int depth, int maxdepth, string nodeIdentifier, string fullNodeNameIdentifier, bool expandOnlyExpandedClientVarNodes = false)
        {
            VariableEx variableEx = new VariableEx(variable, nodeIdentifier);
            if (String.IsNullOrEmpty(fullNodeNameIdentifier))
                variableEx.FullNodeNameIdentifier = variableEx.Name;
            else
                variableEx.FullNodeNameIdentifier = fullNodeNameIdentifier + "." + variableEx.Name;



            if (variable.IsArrayType)
            {
            }
            else if (variable.IsComplexType)
            {
                bool expandClientVarNode = false;
                // In expand-only mode a complex node opens when its full name is in the client's
                // set, otherwise when depth is below maxdepth. Because recursion starts at the
                // top, "order.Customer" opens only if "order" is open as well.
                if ( expandOnlyExpandedClientVarNodes && ExpandedVariableNodeIdentifiers.Contains(variableEx.FullNodeNameIdentifier))
                    expandClientVarNode = true;
                else if (depth < maxdepth)
                    expandClientVarNode = true;


                if (expandClientVarNode)
                {
                    CodemanderDebuggerEngine.DebugValue[] items = variable.GetFields();
                    // A null field array leaves Fields null, which clients see as not expanded;
                    // IsExpanded is set only in expand-only mode.
                    if ( items != null)
                    {
                        variableEx.Fields = new List<VariableEx>();
                        if (expandOnlyExpandedClientVarNodes)
                            variableEx.IsExpanded = true;
                        int i = 0;
                        foreach (CodemanderDebuggerEngine.DebugValue item in items)
                        {
                            variableEx.Fields.Add( DumpValue(item, depth + 1, maxdepth, nodeIdentifier + "." + i, variableEx.FullNodeNameIdentifier, expandOnlyExpandedClientVarNodes));
                            i++;
                        }
                    }
                }
            }
            return variableEx;
        }

        private void AddBreakPoints(CodemanderDebuggerEngine.DebugProcess process)
        {
            process.Breakpoints.AddBreakpoint += Breakpoints_AddBreakpoint;

            string message = "{   \"debugevent\": \"" + "addbreakpoints" + "\"}";
            this.BroadcastMessage(message);

            try
            {
                string pathDebugSite = "C:\\inetpub\\wwwroot\\DebugSite\\";
                if (System.Environment.MachineName == "XPS" || System.Environment.MachineName == "DEVBOX")
                {
                    pathDebugSite = "c:\\CloudIDE\\Test Projects\\MdbgEngineTest1\\WebApplication1\\";
                }
                string filePath = pathDebugSite + "breakpoints.txt";
                string[] lines = File.ReadAllLines(filePath);
                foreach (string line in lines)
                {
                    if (String.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    string[] temp = line.Split(' ');

                    message = "{   \"debugevent\": \"" + "breakpointbeforeadd" + "\"}";
                    this.BroadcastMessage(message);
                    try
                    {
                        process.Breakpoints.CreateBreakpoint(pathDebugSite + temp[0], System.Convert.ToInt32(temp[1]));

                        message = "{   \"debugevent\": \"" + "breakpointsuccess" + "\"}";
                        this.BroadcastMessage(message);
                    }
                    catch (Exception)
                    {
                        message = "{   \"debugevent\": \"" + "addbreakpointexception" + "\"}";
                        this.BroadcastMessage(message);
                    }
                }
            }
            catch (Exception)
            {
                message = "{   \"debugevent\": \"" + "exception in addbreakpoints" + "\"}";
                this.BroadcastMessage(message);
            }
        }

        /// <summary>
        /// Each of these four wrappers sets exactly one flag of HandleBreakpoint, whose flag order
        /// is add, delete, disable, enable, so disable is the third flag and enable the last.
        /// </summary>
        private void AddBreakpoint(CodemanderDebuggerEngine.DebugProcess process, string filePath, string projectFile, string file, int line, int column)
        {
            HandleBreakpoint(process, filePath, projectFile, file, line, column, true, false, false, false);
        }

        private void DeleteBreakpoint(CodemanderDebuggerEngine.DebugProcess process, string filePath, string projectFile, string file, int line, int column)
        {
            HandleBreakpoint(process, filePath, projectFile, file, line, column, false, true, false, false);
        }

        private void EnableBreakpoint(CodemanderDebuggerEngine.DebugProcess process, string filePath, string projectFile, string file, int line, int column)
        {
            HandleBreakpoint(process, filePath, projectFile, file, line, column, false, false, false, true);
        }

        private void DisableBreakpoint(CodemanderDebuggerEngine.DebugProcess process, string filePath, string projectFile, string file, int line, int column)
        {

            HandleBreakpoint(process, filePath, projectFile, file, line, column, false, false, true, false);
        }

        /// <summary>
        /// Sets a local or nested field, named by its dotted full name as built by DumpValue, to
        /// the result of evaluating value in the active frame. Progress and failures are broadcast
        /// rather than thrown to the caller.
        /// </summary>
        private void ChangeVariableValue(CodemanderDebuggerEngine.DebugProcess process, string name, string value, bool isAsyncLocalVariable)
        {
            CodemanderDebuggerEngine.DebugThread thread = null;
            CodemanderDebuggerEngine.DebugFrame frame = null;
            string position = String.Empty;
            try
            {
                thread = process.Threads.Active;
                frame = thread.CurrentFrame;
                position = "Position, function " + frame.Function?.FullName + " in source file:" + thread.CurrentSourcePosition?.Path + ":" + (thread.CurrentSourcePosition?.Line ?? 0);
            }
            catch (Exception ex)
            {
                // The method returns early only when no active thread was found; if the thread
                // exists but reading its frame failed, it goes on with that thread.
                if (thread == null)
                {
                    this.BroadcastMessage("{   \"debugevent\": \"" + "ChangeVariableValue: No active thread" + "\", \"message\": \"" + StringTools.ToEscapedJsonString(ex.Message) + "\"}");
                    return;
                }
            }


            CorDebugger.CorAppDomain corAppDomain;
            CorDebugger.CorEval corEval;
            string message = String.Empty;

            corAppDomain = thread.CorThread.AppDomain;
            corEval = thread.CorThread.CreateEval();

            message = "{   \"debugevent\": \"" + "ChangeVariableValue: About to find variables" + "\"}";
            this.BroadcastMessage(message);
            // The name is looked up with the same dotted scheme DumpValue uses, for example
            // "order.Customer.Name".
            CodemanderDebuggerEngine.DebugValue variable = FindLocalVariableByFullName(thread, name, isAsyncLocalVariable);

            if (variable != null)
            {

                message = "{   \"debugevent\": \"" + "ChangeVariableValue: Found variable" + "\"}";
                this.BroadcastMessage(message);

                System.Type corType = variable.CorValue.GetType();
                message = "{   \"debugevent\": \"" + "ChangeVariableValue: corType: " + "\", \"corType\": \"" + corType.ToString() + "\"}";
                this.BroadcastMessage(message);

                message = "{   \"debugevent\": \"" + "ChangeVariableValue: Test jalla!" + "\"}";
                this.BroadcastMessage(message);

                Type type1 = typeof(object);
                message = "{   \"debugevent\": \"" + "ChangeVariableValue: Test jalla 2!" + "\"}";
                this.BroadcastMessage(message);
                try
                {
                    message = "{   \"debugevent\": \"" + "ChangeVariableValue: Test!" + "\"}";
                    this.BroadcastMessage(message);
                    try
                    {
                        message = "{   \"debugevent\": \"" + "ChangeVariableValue: About to try type = variable.Value.GetType();" + "\"}";
                        this.BroadcastMessage(message);

                        message = "{   \"debugevent\": \"" + "ChangeVariableValue: After type = variable.Value.GetType();" + "\"}";
                        this.BroadcastMessage(message);

                        message = "{   \"debugevent\": \"" + "ChangeVariableValue: GetType" + "\", \"type\": \"" + type1.ToString() + "\"}";
                        this.BroadcastMessage(message);
                    }
                    catch (Exception exc2)
                    {
                        message = "{   \"debugevent\": \"" + "ChangeVariableValue: Exception in variable.Value.GetType()" + "\", \"message\": \"" + exc2.Message + "\"}";
                        this.BroadcastMessage(message);
                    }
                }
                catch (Exception exc3)
                {
                    message = "{   \"debugevent\": \"" + "ChangeVariableValue: Exception 2" + "\", \"message\": \"" + exc3.Message + "\"}";
                    this.BroadcastMessage(message);
                }


                message = "{   \"debugevent\": \"" + "ChangeVariableValue: Test2!" + "\"}";
                this.BroadcastMessage(message);

                message = "{   \"debugevent\": \"" + "ChangeVariableValue: Setting variable" + "\"}";
                this.BroadcastMessage(message);
                try
                {
                    // For string targets the raw text is wrapped in double quotes so the parser
                    // reads it as a string literal; a client value of hello is parsed as "hello".
                    if (variable.TypeName == "System.String")
                    {
                        value = "\"" + value + "\"";
                    }
                    // The expression is parsed in the active thread's current frame; a null result
                    // is turned into an MDbgShellException caught below.
                    var val_result = ExpressionParser.ParseExpression2(value, process, process.Threads.Active.CurrentFrame);
                    if (val_result == null)
                    {
                        throw (new MDbgShellException("cannot resolve value or expression " + value));
                    }

                    // Three cases: a primitive result requires an available primitive target and
                    // turns a type mismatch into a readable message; a reference result is
                    // assigned directly; any other result is rejected if it is a heap value, else
                    // assigned as its primitive or reference form.
                    var genericref = val_result as CorDebugger.CorGenericValue;
                    bool valueIsReferenceValue = val_result is CorDebugger.CorReferenceValue;
                    if (genericref != null)
                    {
                        var target = variable.CorValue;
                        if (target == null)
                        {
                            throw new MDbgShellException("cannot set constant values to unavailable variables");
                        }

                        var targetRef = target.CastToGenericValue();
                        if (targetRef == null)
                        {
                            throw new MDbgShellException("cannot set constant values to non-primitive values");
                        }

                        try
                        {
                            variable.Value = val_result;
                        }
                        catch (CodemanderDebuggerEngine.DebugValueWrongTypeException)
                        {
                            throw new MDbgShellException(String.Format("Type mismatch. Can't convert from {0} to {1}", val_result.Type, targetRef.Type));
                        }
                    }
                    else if (valueIsReferenceValue)
                    {
                        variable.Value = val_result;
                    }
                    else
                    {
                        if (val_result.CastToHeapValue() != null)
                        {
                            throw new MDbgShellException("Heap values should be assigned only to debugger variables");
                        }

                        if (val_result.CastToGenericValue() != null)
                        {
                            variable.Value = val_result.CastToGenericValue();
                        }
                        else
                        {
                            variable.Value = val_result.CastToReferenceValue();

                        }
                    }
                }
                catch (Exception exc)
                {
                    message = "{   \"debugevent\": \"" + "ChangeVariableValue: Exception when setting variable value" + "\", \"message\": \"" + StringTools.ToEscapedJsonString(exc.Message) + "\"}";
                    this.BroadcastMessage(message);
                }
            }
            else
            {
                message = "{   \"debugevent\": \"" + "ChangeVariableValue: Did not find variable" + "\"}";
                this.BroadcastMessage(message);
            }
        }

        /// <summary>
        /// Depth-first search for the value whose dotted full name equals fullName; found tells a
        /// hit apart from a null result. Subtrees whose name is not a prefix of the target are
        /// skipped, and every complex value is searched whatever the client has expanded. For
        /// "order.Customer.Name", "order.Id" is pruned and "order.Customer" is descended into.
        /// </summary>
        private CodemanderDebuggerEngine.DebugValue FindLocalVariableByFullNameRecursive(CodemanderDebuggerEngine.DebugValue variable, string fullName, string fullNodeNameIdentifier, out bool found)
        {
            CodemanderDebuggerEngine.DebugValue result = null;
            found = false;
            VariableEx variableEx = new VariableEx(variable, "");
            if (String.IsNullOrEmpty(fullNodeNameIdentifier))
                variableEx.FullNodeNameIdentifier = variableEx.Name;
            else
                variableEx.FullNodeNameIdentifier = fullNodeNameIdentifier + "." + variableEx.Name;
            // Found variable
            if (variableEx.FullNodeNameIdentifier == fullName)
            {
                found = true;
                return variable;
            }

            // Plain prefix test: pruning stops whole branches whose names cannot lead to the
            // target, so only the path along the dotted name is expanded.
            if (!fullName.StartsWith(variableEx.FullNodeNameIdentifier))
                return null;

            if (variable.IsComplexType)
            {
                bool expandClientVarNode = true;

                if (expandClientVarNode)
                {

                    CodemanderDebuggerEngine.DebugValue[] items = variable.GetFields();
                    if (items != null)
                    {
                        int i = 0;
                        foreach (CodemanderDebuggerEngine.DebugValue item in items)
                        {


                            // The first child that reports found ends the loop; when nothing
                            // matches, every leaf and pruned branch returns null, so a miss always
                            // yields null.
                            result = FindLocalVariableByFullNameRecursive(item, fullName, variableEx.FullNodeNameIdentifier, out found);

                            if (found)
                            {
                                return result;
                            }
                            i++;
                        }
                    }
                }

            }
            return result;
        }


        /// <summary>
        /// Searches the current frame's locals in order and returns the first match, or null when
        /// none of them has the requested full name.
        /// </summary>
        private CodemanderDebuggerEngine.DebugValue FindLocalVariableByFullName(CodemanderDebuggerEngine.DebugThread thread, string fullName, bool isAsyncLocalVariable)
        {
            CodemanderDebuggerEngine.DebugValue result = null;
            CodemanderDebuggerEngine.DebugValue [] localVariables = thread.CurrentFrame.Function.GetActiveLocalVarsCodemanderTest(process, thread.CurrentFrame);

            int nodeIdentifierCounter = 0;
            foreach (CodemanderDebuggerEngine.DebugValue variable in localVariables)
            {
                bool found = false;
                result = FindLocalVariableByFullNameRecursive(variable, fullName, "", out found);
                if (found)
                {
                    break;
                }
                    nodeIdentifierCounter++;
            }

            return result;
        }


        private List<CodemanderDebuggerEngine.DebugBreakpoint> GetBreakpointsInModule(string filePath)
        {
            List<CodemanderDebuggerEngine.DebugBreakpoint> breakpoints = new List<CodemanderDebuggerEngine.DebugBreakpoint>();
            string message = "{   \"debugevent\": \"" + "GetBreakpointsInModule" + "\", \"breakpoints.Count\": \"" + breakpoints.Count + "\"}";
            this.BroadcastMessage(message);
            foreach (object obj in process.Breakpoints)
            {
                if (obj is CodemanderDebuggerEngine.DebugBreakpoint)
                {
                    CodemanderDebuggerEngine.DebugBreakpoint dbp = obj as CodemanderDebuggerEngine.DebugBreakpoint;
                    if (dbp.Location is CodemanderDebuggerEngine.BreakpointLineNumberLocation)
                    {
                        CodemanderDebuggerEngine.BreakpointLineNumberLocation lnLocation = dbp.Location as CodemanderDebuggerEngine.BreakpointLineNumberLocation;

                        message = "{   \"debugevent\": \"" + "GetBreakpointsInModule" + "\", \"message\": \"" + "found breakpoint in process at"
                           + "\", \"filename\": \"" + StringTools.ToEscapedJsonString(lnLocation.FileName) + "\", \"line\": \"" + lnLocation.LineNumber + "\"}";
                        this.BroadcastMessage(message);

                        if (lnLocation.FileName.Equals(filePath))
                        {
                            message = "{   \"debugevent\": \"" + "GetBreakpointsInModule" + "\", \"message\": \"" + "found breakpoint which equals module"
                            + "\", \"lnLocation.FileName\": \"" + StringTools.ToEscapedJsonString(lnLocation.FileName)
                            + "\", \"lnLocation.LineNumber\": \"" + lnLocation.LineNumber
                            + "\", \"filePath\": \"" + StringTools.ToEscapedJsonString(filePath) + "\"}";
                            this.BroadcastMessage(message);
                            breakpoints.Add(dbp);
                        }
                    }
                }

            }
            return breakpoints;
        }

        /// <summary>
        /// Performs one of add, delete, disable or enable for a file and line. Only add stops a
        /// running process and resumes it afterwards. Delete, enable and disable act on the first
        /// breakpoint whose file path and line match exactly. Errors are broadcast, not thrown.
        /// </summary>
        private void HandleBreakpoint(CodemanderDebuggerEngine.DebugProcess process, string filePath, string projectFile, string file, int line, int column, bool add = false, bool delete = false, bool disable = false, bool enable = false)
        {
            String message = "{   \"debugevent\": \"" + "addbreakpoint" + "\"}";
            this.BroadcastMessage(message);
            // wasRunning is captured before the stop so the resume at the end knows whether the
            // process was running when the request arrived.
            bool wasRunning = process.IsRunning;
            if (process != null && process.IsRunning && add == true)
            {
                message = "{   \"debugevent\": \"" + "addbreakpoint - stopping process" + "\"}";
                this.BroadcastMessage(message);
                process.CorProcess.Stop(0);
                message = "{   \"debugevent\": \"" + "addbreakpoint - process was stopped" + "\"}";
                this.BroadcastMessage(message);
            }

            try
            {
                string message2 = String.Empty;
                // Callers set exactly one flag; if several were set, the last check here would
                // decide the reported name.
                if (add)
                    message2 = "breakpointbeforeadd";
                if (delete)
                    message2 = "breakpointbeforedelete";
                if (enable)
                    message2 = "breakpointbeforeenable";
                if (disable)
                    message2 = "breakpointbeforedisable";

                message = "{   \"debugevent\": \"" + message2 + "\"}";
                this.BroadcastMessage(message);
                try
                {
                    string fullPath = filePath;
                    message = "{   \"debugevent\": \"" + "breakpointlocation" + "\",  \"location\": \"" + StringTools.ToEscapedJsonString(fullPath) + "\"}";
                    this.BroadcastMessage(message);

                    if (add)
                    {
                        CodemanderDebuggerEngine.DebugBreakpoint bp = process.Breakpoints.CreateBreakpoint(fullPath, line);

                        // Only a bound breakpoint is enabled; an unbound one keeps the engine's
                        // default state, and clients learn its state from the breakpointadded
                        // event.
                        if (bp.IsBound)
                        {
                            bp.Enabled = true;
                        }
                    }
                    if (delete | enable | disable)
                    {
                        CodemanderDebuggerEngine.DebugBreakpoint breakpoint = null;
                        foreach (object obj in process.Breakpoints)
                        {
                            if (obj is CodemanderDebuggerEngine.DebugBreakpoint)
                            {
                                CodemanderDebuggerEngine.DebugBreakpoint dbp = obj as CodemanderDebuggerEngine.DebugBreakpoint;
                                if (dbp.Location is CodemanderDebuggerEngine.BreakpointLineNumberLocation)
                                {
                                    CodemanderDebuggerEngine.BreakpointLineNumberLocation lnLocation = dbp.Location as CodemanderDebuggerEngine.BreakpointLineNumberLocation;
                                    // The match requires the same path string and line; only the
                                    // first matching breakpoint is changed and any further
                                    // duplicates are left untouched.
                                    if (lnLocation.FileName.Equals(fullPath) && lnLocation.LineNumber == line)
                                    {
                                        breakpoint = dbp;
                                        break;
                                    }
                                }
                            }
                        }
                        // When no breakpoint matches, nothing changes and breakpointsuccess is
                        // still sent.
                        if (breakpoint != null)
                        {
                            if (delete)
                            {
                                message = "{   \"debugevent\": \"" + "deletebreakpoint" + "\",  \"location\": \"" + StringTools.ToEscapedJsonString(fullPath) + "\",  \"line\": \"" + line + "\",  \"id\": \"" + breakpoint.Number + "\"}";
                                this.BroadcastMessage(message);
                                breakpoint.Delete();
                            }
                            if (enable)
                            {
                                message = "{   \"debugevent\": \"" + "enablebreakpoint" + "\",  \"location\": \"" + StringTools.ToEscapedJsonString(fullPath) + "\",  \"line\": \"" + line + "\",  \"id\": \"" + breakpoint.Number + "\"}";
                                this.BroadcastMessage(message);
                                // As with add, enabling applies only to a bound breakpoint;
                                // disabling applies whether it is bound or not.
                                if (breakpoint.IsBound)
                                {
                                    breakpoint.Enabled = true;
                                }
                            }
                            if (disable)
                            {
                                message = "{   \"debugevent\": \"" + "disablebreakpoint" + "\",  \"location\": \"" + StringTools.ToEscapedJsonString(fullPath) + "\",  \"line\": \"" + line + "\",  \"id\": \"" + breakpoint.Number + "\"}";
                                this.BroadcastMessage(message);
                                breakpoint.Enabled = false;
                            }
                        }
                    }

                    message = "{   \"debugevent\": \"" + "breakpointsuccess" + "\"}";
                    this.BroadcastMessage(message);
                }
                catch (Exception exb)
                {
                    if (add)
                        message2 = "addbreakpointexception";
                    if (delete)
                        message2 = "deletebreakpointexception";
                    if (enable)
                        message2 = "enablebreakpointexception";
                    if (disable)
                        message2 = "disablebreakpointexception";

                    message = "{   \"debugevent\": \"" + message2 + "\",  \"message\": \"" + StringTools.ToEscapedJsonString(exb.Message) + "\"}";
                    this.BroadcastMessage(message);
                }
            }
            catch (Exception)
            {
                message = "{   \"debugevent\": \"" + "exception in HandleBreakpoint" + "\"}";
                this.BroadcastMessage(message);
            }
            // Only add can have stopped the process, so only add resumes it, and only when it was
            // running before; a failing Continue is reported.
            if (wasRunning && add == true)
            {
                bool hasQueuedCallbacksBeforeWeDrain = process.CorProcess.HasQueuedCallbacks(null);
                message = "{   \"debugevent\": \"" + "process was running, trying process.Go in addbreakpoint" + "\", \"isAlive\": \"" + (process.IsAlive ? "true" : "false") + "\"" +
                    ", \"isRunning\": \"" + (process.IsRunning ? "true" : "false") + "\"" +
                    ", \"hasQueuedCallbacks\": \"" + (hasQueuedCallbacksBeforeWeDrain ? "true" : "false") + "\"" +
                    ", \"stopCounter\": \"" + process.StopCounter.ToString() + " \"}";
                this.BroadcastMessage(message);
                try
                {
                    process.CorProcess.Continue(false);
                }
                catch (Exception exb)
                {
                    message = "{   \"debugevent\": \"" + "exception in HandleBreakpoint when trying process.Go" + "\",  \"message\": \"" + StringTools.ToEscapedJsonString(exb.Message) + "\"}";
                    this.BroadcastMessage(message);
                }

            }
        }

        /// <summary>
        /// Forwards each newly added line breakpoint to clients with its enabled and bound state,
        /// number, file and line; breakpoints with other location kinds are not reported.
        /// </summary>
        private void Breakpoints_AddBreakpoint(object sender, CodemanderDebuggerEngine.BreakpointCollectionChangedEventArgs e)
        {
            if (e.Breakpoint.Location is CodemanderDebuggerEngine.BreakpointLineNumberLocation)
            {
                CodemanderDebuggerEngine.BreakpointLineNumberLocation lnLocation = e.Breakpoint.Location as CodemanderDebuggerEngine.BreakpointLineNumberLocation;

                string message = "{   \"debugevent\": \"" + ACTION_BREAKPOINT_ADDED +"\", \"isEnabled\": \"" + (e.Breakpoint.Enabled ? "true" : "false") + "\", \"isBound\": \"" + (e.Breakpoint.IsBound ? "true" : "false")
                    + "\", \"number\": \"" + e.Breakpoint.Number.ToString() + "\", \"fullFilePath\": \"" + StringTools.ToEscapedJsonString(lnLocation.FileName) + "\", \"line\": \"" + lnLocation.LineNumber + "\"}";

                this.BroadcastMessage(message);
            }
        }

        /// <summary>
        /// Same message shape as for added breakpoints, sent when the engine reports a change, such
        /// as enabling or binding.
        /// </summary>
        private void Breakpoints_ChangedBreakpoint(object sender, CodemanderDebuggerEngine.BreakpointCollectionChangedEventArgs e)
        {
            if (e.Breakpoint.Location is CodemanderDebuggerEngine.BreakpointLineNumberLocation)
            {
                CodemanderDebuggerEngine.BreakpointLineNumberLocation lnLocation = e.Breakpoint.Location as CodemanderDebuggerEngine.BreakpointLineNumberLocation;

                string message = "{   \"debugevent\": \"" + ACTION_BREAKPOINT_CHANGED + "\", \"isEnabled\": \"" + (e.Breakpoint.Enabled ? "true" : "false") + "\", \"isBound\": \"" + (e.Breakpoint.IsBound ? "true" : "false")
                    + "\", \"number\": \"" + e.Breakpoint.Number.ToString() + "\", \"fullFilePath\": \"" + StringTools.ToEscapedJsonString(lnLocation.FileName) + "\","
                    + " \"line\": \"" + lnLocation.LineNumber + "\"}";

                this.BroadcastMessage(message);
            }
        }

        private void ReApplyBreakpointsInModule(string filePath)
        {
            string info = "{   \"debugevent\": \"" + "ReApplyBreakpointsInModule" + "\", \"filePath\": \"" + StringTools.ToEscapedJsonString(filePath) + "\"}";
            this.BroadcastMessage(info);
            List<CodemanderDebuggerEngine.DebugBreakpoint> breakpoints = GetBreakpointsInModule(filePath);
            ReApplyBreakpoints(breakpoints);
        }

        /// <summary>
        /// Deletes each given breakpoint and creates a new one at the same file and line. Every
        /// re-created breakpoint is set enabled whatever its previous state was, and breakpoints
        /// without a line-number location are deleted without being re-created.
        /// </summary>
        private void ReApplyBreakpoints(List<CodemanderDebuggerEngine.DebugBreakpoint> breakpoints)
        {
            string info = "{   \"debugevent\": \"" + "ReApplyBreakpoints" + "\"}";
            this.BroadcastMessage(info);
            // We cannot remove and add breakpoints in loop because process.breakpoints is changed!
            foreach (CodemanderDebuggerEngine.DebugBreakpoint breakpoint in breakpoints)
            {
                info = "{   \"debugevent\": \"" + "ReApplyBreakpointsInModule" + "\", \"message\": \"deleting breakpoint\"}";
                this.BroadcastMessage(info);
                breakpoint.Delete();
                if (breakpoint.Location is CodemanderDebuggerEngine.BreakpointLineNumberLocation)
                {
                    CodemanderDebuggerEngine.BreakpointLineNumberLocation lnLocation = breakpoint.Location as CodemanderDebuggerEngine.BreakpointLineNumberLocation;

                    info = "{   \"debugevent\": \"" + "ReApplyBreakpointsInModule" + "\", \"message\": \"adding breakpoint\", \"filename\": \"" + StringTools.ToEscapedJsonString(lnLocation.FileName) + "\", \"line\": \"" + lnLocation.LineNumber + "\"}";
                    this.BroadcastMessage(info);
                    CodemanderDebuggerEngine.DebugBreakpoint bp = process.Breakpoints.CreateBreakpoint(lnLocation.FileName, lnLocation.LineNumber);

                    bp.Enabled = true;
                }
            }
        }
        private void ReApplyAllBreakpoints()
        {
            string info = "{   \"debugevent\": \"" + "ReApplyAllBreakpoints" + "\"}";
            this.BroadcastMessage(info);
            // Only DebugBreakpoint entries are copied into a separate list before
            // ReApplyBreakpoints changes the collection; entries of other types stay as they are.
            List<CodemanderDebuggerEngine.DebugBreakpoint> breakpoints = new List<CodemanderDebuggerEngine.DebugBreakpoint>();
            foreach (object obj in process.Breakpoints)
            {
                if (obj is CodemanderDebuggerEngine.DebugBreakpoint)
                {
                    breakpoints.Add(obj as CodemanderDebuggerEngine.DebugBreakpoint);
                }
            }
            ReApplyBreakpoints(breakpoints);
        }
    }
}

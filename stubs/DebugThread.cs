// Stand-in for the CLR debugging engine: it simulates the debuggee and is not the real engine.
// The simulated thread stops at source lines; its one frame runs the lines of the method that
// holds the stop, and keeps the locals that those lines declare and assign (README.md).
namespace CodemanderDebuggerEngine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using CorDebugger;

    public class DebugThreadCollection
    {
        internal DebugThreadCollection(DebugThread active) { Active = active; }

        public DebugThread Active { get; }

        /// <summary>
        /// Rebuilds the frame from source at once, rather than only marking stacks stale for a
        /// later walk as the real engine does.
        /// </summary>
        public void InvalidateAllStacks() => Active.Rebuild();
    }

    public class DebugThread
    {
        private readonly Locals locals = new Locals();
        private DebugFrame frame;
        private CorModule module;

        internal DebugThread(CorThread corThread)
        {
            CorThread = corThread;
        }

        public int Id => CorThread.Id;
        public CorThread CorThread { get; }
        public MDbgSourcePosition CurrentSourcePosition => Position;
        public DebugValue CurrentException { get; private set; }
        /// <summary>
        /// Lists at most one frame, the method holding the stop, whereas a real stack walk also
        /// lists its callers.
        /// </summary>
        public IEnumerable<DebugFrame> Frames => frame == null ? new DebugFrame[0] : new[] { frame };
        internal MDbgSourcePosition Position { get; private set; }

        public DebugFrame CurrentFrame => frame ?? throw new InvalidOperationException("The thread has no frame while the process runs.");

        internal void StopAt(MDbgSourcePosition position, CorModule module, string exceptionType)
        {
            Position = position;
            this.module = module;
            Rebuild();
            // The exception is a new empty object of the type named on the throw line, not the
            // object thrown in the debuggee, so it has no fields or message.
            CurrentException = exceptionType == null ? null
                : new DebugValue("$exception", new CorReferenceValue(exceptionType, new CorHeapValue(exceptionType)), false);
        }

        internal void Leave()
        {
            Position = null;
            frame = null;
            CorThread.ActiveFrame = null;
            CurrentException = null;
        }

        internal void Rebuild()
        {
            if (Position == null)
                return;
            var lines = SourceFile.Lines(Position.Path);
            int declaration = SourceFile.Declaration(lines, Position.Line - 1);
            string name = declaration > 0 ? Regex.Match(lines[declaration - 1], @"(\w+)\s*(?:<[^(]*>)?\s*\(").Groups[1].Value : "";
            bool isAsync = declaration > 0 && Regex.IsMatch(lines[declaration - 1], @"\basync\b");
            int next = SourceFile.Declaration(lines, declaration + 1, lines.Length);
            locals.RunTo(Position.Path, declaration, Position.Line, lines, isAsync);
            var function = new DebugFunction(Path.GetFileNameWithoutExtension(Position.Path) + "." + name, Position.Path, locals, module);
            frame = new DebugFrame(function, Position, new CorFrame(declaration, next > 0 ? next - 1 : lines.Length));
            CorThread.ActiveFrame = frame.CorFrame;
        }
    }

    public class DebugFrame
    {
        internal DebugFrame(DebugFunction function, MDbgSourcePosition position, CorFrame corFrame)
        {
            Function = function;
            SourcePosition = position;
            CorFrame = corFrame;
        }

        public DebugFunction Function { get; }
        public MDbgSourcePosition SourcePosition { get; }
        public CorFrame CorFrame { get; }
        /// <summary>
        /// These values are fixed. A real frame can be info-only or native, but here no frame is.
        /// </summary>
        public bool IsInfoOnly => false;
        public bool IsManaged => true;
    }

    public class DebugFunction
    {
        private readonly string path;
        private readonly Locals locals;

        internal DebugFunction(string fullName, string path, Locals locals, CorModule module)
        {
            FullName = fullName;
            this.path = path;
            this.locals = locals;
            CorFunction = new CorFunction(this, module);
        }

        public string FullName { get; }
        internal CorFunction CorFunction { get; }

        public DebugValue[] GetActiveLocalVarsCodemanderTest(DebugProcess process, DebugFrame frame) => locals.Values();

        /// <summary>The stand-in uses source lines as IL offsets.</summary>
        public MDbgSourcePosition GetSourcePositionFromIP(int ip) => new MDbgSourcePosition(path, ip);
    }

    /// <summary>A local, a field or an exception of the simulated debuggee.</summary>
    public class DebugValue
    {
        internal DebugValue(string name, CorValue value, bool isAsyncLocalVariable)
        {
            Name = name;
            CorValue = value;
            IsAsyncLocalVariable = isAsyncLocalVariable;
        }

        public string Name { get; }
        public CorValue CorValue { get; }
        public bool IsAsyncLocalVariable { get; }
        private CorReferenceValue Reference => CorValue as CorReferenceValue;
        private object Primitive => CorValue.CastToGenericValue()?.GetValue();

        public string TypeName => Primitive != null ? Primitive.GetType().FullName
            : Reference.Target is CorHeapValue heap ? heap.TypeName
            : Reference.Target is string ? "System.String" : Reference.TypeName;

        public bool IsComplexType => Reference != null && Reference.TypeName != "System.String";
        /// <summary>
        /// Always false here, whereas a real debugger value reports true for arrays.
        /// </summary>
        public bool IsArrayType => false;
        public bool IsNull => Reference != null && Reference.Target == null;

        /// <summary>
        /// expandDepth and canDoFunceval are ignored. An object shows only its type name, with no
        /// fields expanded and no ToString evaluated.
        /// </summary>
        public string GetStringValue(int expandDepth, bool canDoFunceval)
        {
            if (Primitive != null)
                return Convert.ToString(Primitive, CultureInfo.InvariantCulture);
            if (Reference.Target == null)
                return "<null>";
            return Reference.Target is string text ? "\"" + text + "\"" : TypeName;
        }

        public DebugValue[] GetFields() =>
            (Reference?.Target as CorHeapValue)?.Fields.Select(f => new DebugValue(f.Key, f.Value, false)).ToArray();

        /// <summary>Copies a value of the same kind into this one; throws where it does not fit.</summary>
        public CorValue Value
        {
            set
            {
                var generic = CorValue.CastToGenericValue();
                var source = value as CorReferenceValue;
                if (generic != null && value is CorGenericValue primitive && primitive.Type == generic.Type)
                    generic.SetValue(primitive.GetValue());
                else if (Reference != null && source != null && (source.Target == null || new DebugValue("", source, false).TypeName == Reference.TypeName
                         || Reference.TypeName == "System.Object"))
                    Reference.Target = source.Target;
                else
                    throw new DebugValueWrongTypeException("A " + value?.Type + " value does not fit " + Name + " (" + CorValue.Type + ").");
            }
        }

        public override string ToString() => Name + " = " + GetStringValue(0, false);
    }

    /// <summary>The locals of the method that holds the stop, kept while the thread runs on in it.</summary>
    internal class Locals
    {
        private static readonly Dictionary<string, string> Keywords = new Dictionary<string, string>
        {
            { "bool", "System.Boolean" }, { "char", "System.Char" }, { "sbyte", "System.SByte" }, { "byte", "System.Byte" },
            { "short", "System.Int16" }, { "ushort", "System.UInt16" }, { "int", "System.Int32" }, { "uint", "System.UInt32" },
            { "long", "System.Int64" }, { "ulong", "System.UInt64" }, { "float", "System.Single" }, { "double", "System.Double" },
            { "string", "System.String" }, { "object", "System.Object" },
        };
        private static readonly Regex ObjectDeclaration = new Regex(@"^\s*([\w.]+)\s+(\w+)\s*=\s*new\s+([\w.]+)\s*(?:\(\s*\))?\s*\{(.*)\}\s*;");
        private static readonly Regex Declaration = new Regex(@"^\s*([\w.]+)\s+(\w+)\s*=\s*(.+?)\s*;");
        private static readonly Regex Assignment = new Regex(@"^\s*(\w+)\s*=\s*(.+?)\s*;");
        private static readonly Regex Initializer = new Regex(@"(\w+)\s*=\s*(""[^""]*""|[^,]+)");

        private readonly List<KeyValuePair<string, CorValue>> slots = new List<KeyValuePair<string, CorValue>>();
        private string path;
        private int declaration;
        private int nextLine;
        private bool isAsync;

        internal DebugValue[] Values() => slots.Select(s => new DebugValue(s.Key, s.Value, isAsync)).ToArray();

        /// <summary>Runs the lines before the stop; from the declaration again on entering another method or going back.</summary>
        internal void RunTo(string path, int declaration, int line, string[] lines, bool isAsync)
        {
            if (path != this.path || declaration != this.declaration || line < nextLine)
            {
                slots.Clear();
                this.path = path;
                this.declaration = declaration;
                this.isAsync = isAsync;
                nextLine = declaration > 0 ? declaration : line;
            }
            for (; nextLine < line && nextLine <= lines.Length; nextLine++)
                Run(lines[nextLine - 1]);
            nextLine = Math.Max(nextLine, line);
        }

        private void Run(string text)
        {
            try
            {
                Match match;
                if ((match = ObjectDeclaration.Match(text)).Success)
                {
                    var heap = new CorHeapValue(match.Groups[3].Value);
                    foreach (Match field in Initializer.Matches(match.Groups[4].Value))
                    {
                        var value = Make("var", Literal(field.Groups[2].Value.Trim()));
                        if (value != null)
                            heap.Fields.Add(new KeyValuePair<string, CorValue>("<" + field.Groups[1].Value + ">k__BackingField", value));
                    }
                    Set(match.Groups[2].Value, new CorReferenceValue(match.Groups[1].Value == "var" ? heap.TypeName : match.Groups[1].Value, heap));
                }
                else if ((match = Declaration.Match(text)).Success && match.Groups[1].Value != "return")
                {
                    object literal = Literal(match.Groups[3].Value);
                    if (literal != NotLiteral)
                        Set(match.Groups[2].Value, Make(match.Groups[1].Value, literal));
                }
                else if ((match = Assignment.Match(text)).Success)
                {
                    object literal = Literal(match.Groups[2].Value);
                    var slot = slots.FirstOrDefault(s => s.Key == match.Groups[1].Value).Value;
                    if (literal != NotLiteral && slot is CorGenericValue generic)
                        generic.SetValue(literal);
                    else if (literal != NotLiteral && slot is CorReferenceValue reference && (literal == null || literal is string))
                        reference.Target = literal;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                // A literal that does not fit its local leaves the line unrun.
            }
        }

        private void Set(string name, CorValue value)
        {
            if (value == null)
                return;
            slots.RemoveAll(s => s.Key == name);
            slots.Add(new KeyValuePair<string, CorValue>(name, value));
        }

        private static readonly object NotLiteral = new object();

        private static object Literal(string text)
        {
            if (text == "null")
                return null;
            if (text == "true" || text == "false")
                return text == "true";
            if (Regex.IsMatch(text, @"^-?\d+$"))
                return int.Parse(text, CultureInfo.InvariantCulture);
            if (Regex.IsMatch(text, @"^-?\d+\.\d+$"))
                return double.Parse(text, CultureInfo.InvariantCulture);
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                return text.Substring(1, text.Length - 2);
            return NotLiteral;
        }

        private static CorValue Make(string type, object literal)
        {
            if (literal == NotLiteral)
                return null;
            string typeName = Keywords.TryGetValue(type, out var clrName) ? clrName
                : type == "var" ? (literal ?? new object()).GetType().FullName : type;
            var primitive = CorGenericValue.ClrTypes.Values.FirstOrDefault(t => t.FullName == typeName);
            if (primitive != null)
                return literal == null ? null : new CorGenericValue(Convert.ChangeType(literal, primitive, CultureInfo.InvariantCulture));
            return literal == null || literal is string ? new CorReferenceValue(typeName, literal) : null;
        }
    }

    internal static class SourceFile
    {
        internal static string[] Lines(string path) => path != null && File.Exists(path) ? File.ReadAllLines(path) : new string[0];

        internal static string Line(string path, int line)
        {
            var lines = Lines(path);
            return line >= 1 && line <= lines.Length ? lines[line - 1] : null;
        }

        internal static int NextCodeLine(string path, int line)
        {
            var lines = Lines(path);
            for (int next = line + 1; next <= lines.Length; next++)
                if (!String.IsNullOrWhiteSpace(lines[next - 1]))
                    return next;
            return 0;
        }

        /// <summary>The nearest method declaration from line 'from' on towards line 'to', or 0.</summary>
        internal static int Declaration(string[] lines, int from, int to = 1)
        {
            int step = from >= to ? -1 : 1;
            for (int line = from; line >= 1 && line <= lines.Length && (step < 0 ? line >= to : line <= to); line += step)
            {
                string text = lines[line - 1].TrimStart();
                if (text.Contains('(') && new[] { "public", "private", "protected", "internal", "static" }.Any(m => text.StartsWith(m)))
                    return line;
            }
            return 0;
        }

        /// <summary>The type that a line holding throw throws, or null for a line that throws nothing.</summary>
        internal static string ThrownType(string text)
        {
            if (text == null || !Regex.IsMatch(text, @"\bthrow\b"))
                return null;
            var match = Regex.Match(text, @"\bthrow\s+new\s+([\w.]+)");
            if (!match.Success)
                return "System.Exception";
            string name = match.Groups[1].Value;
            return name.Contains('.') ? name : Type.GetType("System." + name)?.FullName ?? name;
        }
    }
}

namespace NorraVel
{
    using CodemanderDebuggerEngine;
    using CorDebugger;

    /// <summary>
    /// Generic interface for an ExpressionParser to parse an expression
    /// </summary>
    public interface IExpressionParser
    {
        /// <summary>
        /// Parses a string expression and returns a DebugValue
        /// </summary>
        /// <param name="variableName">The expression to evaluate</param>
        /// <param name="process">The process being debugged</param>
        /// <param name="scope">The frame in which to evaluate the expression</param>
        /// <returns>The value of the expession.</returns>
        DebugValue ParseExpression(string variableName, DebugProcess process, DebugFrame scope);
        /// <summary>
        /// Takes the same parameters as ParseExpression but returns a CorValue. C# cannot overload
        /// on return type alone, so it needs a distinct name.
        /// </summary>
        CorValue ParseExpression2(string value, DebugProcess process, DebugFrame scope);
    }


    /// <summary>
    /// Generic interface for a BreakpointParser to parse a breakpoint
    /// </summary>
    public interface IBreakpointParser
    {
        /// <summary>
        /// Parses a breakpoint string and returns a sequence point resolver
        /// </summary>
        /// <param name="args">The breakpoint string</param>
        /// <returns>The source code location of the breakpoint</returns>
        ISequencePointResolver ParseFunctionBreakpoint(string args);
    }
}

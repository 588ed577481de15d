/*
 * Turns text from the IDE into a debuggee value by trying, in order, the literal null, lowercase
 * true or false, a 32-bit integer, a number with a point, a double-quoted string, and last the
 * name of a local. Literals are built through an eval made on the process's active thread. Names
 * go through ParseExpression to the locals of the scope's function.
 */
namespace NorraVel
{
    using System.Globalization;
    using System.Linq;
    using CodemanderDebuggerEngine;
    using CorDebugger;

    /// <summary>
    /// Turns the text that the IDE sent into a value of the debuggee: null, true and false, integers,
    /// numbers with a point, text in double quotes, or the name of a local of the scope.
    /// </summary>
    public class DefaultExpressionParser : IExpressionParser
    {
        private readonly DebugHandler debugHandler;

        public DefaultExpressionParser(DebugHandler debugHandler)
        {
            this.debugHandler = debugHandler;
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively. The first local with that name wins, and
        /// null comes back when none matches.
        /// </summary>
        public DebugValue ParseExpression(string variableName, DebugProcess process, DebugFrame scope)
        {
            return scope.Function.GetActiveLocalVarsCodemanderTest(process, scope).FirstOrDefault(v => v.Name == variableName);
        }

        public CorValue ParseExpression2(string value, DebugProcess process, DebugFrame scope)
        {
            CorEval eval = process.Threads.Active.CorThread.CreateEval();
            CorValue result = null;
            int intValue;
            double doubleValue;
            if (value == "null")
            {
                return eval.CreateValue(CorElementType.ELEMENT_TYPE_CLASS);
            }
            if (value == "true" || value == "false")
            {
                result = eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN);
                result.CastToGenericValue().SetValue(value == "true");
            }
            else if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out intValue))
            {
                result = eval.CreateValue(CorElementType.ELEMENT_TYPE_I4);
                result.CastToGenericValue().SetValue(intValue);
            }
            else if (value.Contains('.') && double.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out doubleValue))
            {
                result = eval.CreateValue(CorElementType.ELEMENT_TYPE_R8);
                result.CastToGenericValue().SetValue(doubleValue);
            }
            else if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
            {
                // NewString leaves its value in eval.Result, which is read next. The text between
                // the quotes is kept as is, with no escapes undone.
                eval.NewString(value.Substring(1, value.Length - 2));
                result = eval.Result;
            }
            else
            {
                result = ParseExpression(value, process, scope)?.CorValue;
            }
            return result;
        }
    }
}

/*
 * Builds display snapshots of debuggee values from DebugValue objects. Variable and VariableEx
 * copy the name, type flags, type name and string value, and tidy compiler-generated property
 * names. Their Fields lists let callers form a tree of child nodes. VariableEx also records
 * whether the value is an async local, while Field is a flat record with no children.
 */
namespace NorraVel
{
    using System.Collections.Generic;
    using CodemanderDebuggerEngine;

    public class Variable
    {
        public Variable()
        {
        }

        public Variable(DebugValue variable, string nodeIdentifier = "")
        {
            this.Name = variable.Name;
            // Auto-property backing fields are named like "<Count>k__BackingField". Removing the
            // suffix and every angle bracket turns that into "Count".
            if (Name.Contains("k__BackingField"))
            {
                this.Name = this.Name.Replace("k__BackingField", "").Replace("<", "").Replace(">", "");
            }
            this.IsComplexType = variable.IsComplexType;
            this.IsArrayType = variable.IsArrayType;
            this.IsNull = variable.IsNull;
            this.TypeName = variable.TypeName;
            // Every double quote is removed. A string shown as "hello" is stored as hello, and
            // quotes inside the value are lost as well.
            this.StringValue = variable.GetStringValue(0, false).Replace("\"", "");
            this.NodeIdentifier = nodeIdentifier;
        }

        public string NodeIdentifier { get; set; }
        public string FullNodeNameIdentifier { get; set; }
        public bool IsExpanded { get; set; } = false;
        public string Name;
        public bool IsComplexType;
        public bool IsArrayType;
        public bool IsNull;
        public string StringValue;
        public string TypeName;
        /// <summary>
        /// Neither constructor fills this list, so it stays null until a caller adds child nodes.
        /// </summary>
        public List<Variable> Fields;
    }

    public class VariableEx
    {
        public VariableEx()
        {
        }

        public VariableEx(DebugValue variable, string nodeIdentifier = "")
        {
            this.Name = variable.Name;
            if (Name.Contains("k__BackingField"))
            {
                this.Name = this.Name.Replace("k__BackingField", "").Replace("<", "").Replace(">", "");
            }
            this.IsComplexType = variable.IsComplexType;
            this.IsArrayType = variable.IsArrayType;
            this.IsNull = variable.IsNull;
            this.TypeName = variable.TypeName;
            // This copy is the only step that differs from the Variable constructor.
            this.IsAsyncLocalVariable = variable.IsAsyncLocalVariable;
            this.StringValue = variable.GetStringValue(0, false).Replace("\"", "");
            this.NodeIdentifier = nodeIdentifier;
        }

        public string NodeIdentifier { get; set; }
        public string FullNodeNameIdentifier { get; set; }
        public bool IsExpanded { get; set; } = false;
        public string Name;
        public bool IsComplexType;
        public bool IsArrayType;
        public bool IsNull;
        public bool IsAsyncLocalVariable;
        public string StringValue;
        public string TypeName;
        public List<VariableEx> Fields;
    }

    /// <summary>
    /// Has no constructor from DebugValue, so callers must assign each field themselves.
    /// </summary>
    public class Field
    {
        public Field() { }
        public string Name;
        public bool IsComplexType;
        public bool IsArrayType;
        public bool IsNull;
        public string StringValue;
        public string TypeName;
    }
}

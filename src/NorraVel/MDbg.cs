/*
 * Declares debugger-shell support types: run verbosity levels, delegates for mode changes and mode
 * queries, a command-executed event handler signature, and empty mode-item and event-argument
 * classes.
 */
using System;
using CorDebugger;
using CodemanderDebuggerEngine;

namespace NorraVel
{
    public enum RunVerbosity
    {
        Low,
        Normal,
        High
    }

    /// <summary>Mode changed event</summary>
    public delegate void ModeChangedEvent(MDbgModeItem item, bool onOff);
    public delegate bool GetModeValueEvent(MDbgModeItem item);
    public enum ClrImplementationModel
    {
        /// <summary>
        /// The single CLR implementation model, pinned explicitly to 0.
        /// </summary>
        Whidbey = 0
    }

    public delegate void CommandExecutedEventHandler(Object sender, CommandExecutedEventArgs e);

    public class MDbgModeItem
    {
    }

    public class CommandExecutedEventArgs : EventArgs
    {
    }
}

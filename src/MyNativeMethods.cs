/*
 * Holds stream seek-origin constants: from start, from current position, and from end.
 */
using CodemanderDebuggerEngine;
using CorDebugger;

public static class MyNativeMethods
{
    public const int STREAM_SEEK_SET = 0;
    public const int STREAM_SEEK_CUR = 1;
    public const int STREAM_SEEK_END = 2;
} // end class MyNativeMethods

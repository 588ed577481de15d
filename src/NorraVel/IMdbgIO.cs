using System;

namespace NorraVel
{
    /// <summary>
    /// Interface to an IO class.
    /// </summary>
    public interface IMDbgIO
    {
        void WriteOutput(string outputType, string output);

        /// <summary>
        /// Implementations must assign command before returning, even when they return false.
        /// </summary>
        bool ReadCommand(out string command);
    } // end interface IMDbgIO   

    /// <summary>
    /// Supports printing out text with an indicator for a highlight region
    /// </summary>
    public interface IMDbgIO2
    {
        /// <summary>
        /// highlightStart and highlightLen mark a region inside message.
        /// </summary>
        void WriteOutput(string outputType, string message, int highlightStart, int highlightLen);
    } // end interface IMDbgIO2

    public interface IMDbgIO3
    {
        ConsoleKeyInfo ReadKey(bool intercept);
        string ReadLine();
    }
} // end namespace NorraVel

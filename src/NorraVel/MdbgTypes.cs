using CodemanderDebuggerEngine;

namespace NorraVel
{
    public interface IMDbgSourceFile
    {
        string Path { get; }
        /// <summary>
        /// Line lookup by number; Count bounds the valid line numbers.
        /// </summary>
        string this[int lineNo] { get; }
        int Count { get; }
    } // end interface IMDbgSourceFile

    public interface IMDbgSourceFileMgr
    {
        void ClearDocumentCache();

        IMDbgSourceFile GetSourceFile(string path);
    }// end interface IMDbgSourceFileMgr
} // end namespace NorraVel

using System.IO;

namespace NorraVel
{
    /// <summary>
    /// Interface to a class that locates source files.
    /// </summary>
    public interface IMDbgFileLocator
    {
        /// <summary>
        /// Search path for the locator; implementations must allow both reading and writing it.
        /// </summary>
        string Path { get; set; }
        string GetFileLocation(string file);
        void Associate(string originalName, string newName);
    } // end interface IMDbgFileLocator
} // end namespace NorraVel

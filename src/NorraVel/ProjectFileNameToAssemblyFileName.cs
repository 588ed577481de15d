/*
 * Pairs a project file name with its assembly file name.
 */
namespace NorraVel
{
    public class ProjectFileNameToAssemblyFileName
    {
        public string ProjectFileName { get; set; }

        public string AssemblyFileName { get; set; }
    }
}

/*
 * Declares an empty class with no members.
 */
namespace NorraVel
{
    public class MyMetadataReader
    {
    }
}

/*
 * Declares the public class InvisibleRestore, which has no members.
 */
namespace Dalvonia.InvisibleConfig
{
    public class InvisibleRestore
    {
        
    }
}

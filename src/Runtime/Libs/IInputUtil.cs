/*
 * Declares one member, which adds an input listener to a script instance.
 */
namespace Mivalix.Runtime.Libs
{
    public interface IInputUtil
    {
        void AddInputListener(AssemblyInstance script);
    }
}

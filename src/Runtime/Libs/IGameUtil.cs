/*
 * Declares one member, which adds a moving platform to a script instance.
 */
namespace Mivalix.Runtime.Libs
{
    public interface IGameUtil
    {
        void AddMovingPlatform(AssemblyInstance script);
    }
}

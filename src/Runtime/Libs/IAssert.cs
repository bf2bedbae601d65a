/*
 * Declares test assertions over UniData values and plain booleans. Every check carries a message,
 * and Pass is the only member that takes a test name instead.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    public interface IAssert
    {
        void Equal(UniData expected, UniData actual, string message);
        void NotEqual(UniData expected, UniData actual, string message);
        void True(bool condition, string message);
        void False(bool condition, string message);
        void Null(UniData value, string message);
        void NotNull(UniData value, string message);
        void Fail(string message);
        void Pass(string testName);
    }
}

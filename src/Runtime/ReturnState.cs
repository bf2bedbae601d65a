/*
 * Lists the return, break, continue and stop outcomes, with None as the zero default.
 */
namespace Mivalix.Runtime
{
    public enum ReturnState
    {
        None,
        Return,
        Break,
        Continue,
        Stop
    }
}

/*
 * Declares logging and status output of UniData messages, plus Stop and Pause with no arguments.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    public interface IDebug
    {
        void Log(UniData message);
        void Status(UniData message);
        void Stop();
        void Pause();
    }
}

/*
 * Declares clock readings. Game, real, frame and physics times are local float values, while
 * server time and day are int values, and SyncServerTime reports through a callback.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 时间工具接口
    /// </summary>
    public interface ITime
    {
        float GameTime();
        float RealTime();
        float DeltaTime();
        float PhysicsDeltaTime();
        void SyncServerTime(AssemblyInstance callbackScript, string callbackMethod);
        int ServerNow();
        int ServerDay();
        bool IsServerTimeSynced();
        string ServerDateText();
    }
}

/*
 * Declares coroutine control: Start returns a Unity Coroutine, with Stop and StopAll beside it.
 */
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 任务工具接口
    /// </summary>
    public interface ITaskUtil
    {
        Coroutine Start();
        void Stop();
        void StopAll();
    }
}

/*
 * Declares key-value storage in two local tiers, temporary and saved, which share the same set,
 * get, delete, has and clear operations, plus scoreboard and cloud calls. Every scoreboard and
 * cloud method returns void and takes a callbackScript and callbackMethod, so any result can only
 * come back through that named method and not as a return value.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 存储工具接口
    /// </summary>
    public interface IStorageUtil
    {
        void SetTempData(string key, UniData data);
        /// <summary>
        /// Each tier's getter takes a defaultValue argument, and HasTempData or HasSavedData can
        /// test a key on its own.
        /// </summary>
        UniData GetTempData(string key, UniData defaultValue);
        void DelTempData(string key);
        bool HasTempData(string key);
        void ClearTempData();

        void SetSavedData(string key, UniData data);
        UniData GetSavedData(string key, UniData defaultValue);
        void DelSavedData(string key);
        bool HasSavedData(string key);
        void ClearSavedData();

        // 排行榜相关
        void AddToScoreboard(string scoreboardId, string userId, string name, float score, int maxItems, bool allowMultiple, UniDictionary customData, AssemblyInstance callbackScript, string callbackMethod);
        /// <summary>
        /// Scoreboards are addressed by a string scoreboardId, and adding an entry also takes a
        /// limit of maxItems and an allowMultiple flag.
        /// </summary>
        void GetScoreboard(string scoreboardId, string userId, AssemblyInstance callbackScript, string callbackMethod);
        void ClearScoreboard(string scoreboardId, AssemblyInstance callbackScript, string callbackMethod);

        // 云端数据相关
        void GetCloudData(string key, UniData defaultValue, AssemblyInstance callbackScript, string callbackMethod);
        /// <summary>
        /// IncrementCloudData takes an int delta, while TransactCloudData takes an action string
        /// and a UniDictionary of data.
        /// </summary>
        void SetCloudData(string key, UniData data, AssemblyInstance callbackScript, string callbackMethod);
        void DelCloudData(string key, AssemblyInstance callbackScript, string callbackMethod);
        void IncrementCloudData(string key, int delta, AssemblyInstance callbackScript, string callbackMethod);
        void TransactCloudData(string action, UniDictionary data, AssemblyInstance callbackScript, string callbackMethod);
    }
}

/*
 * Declares pooling of instances per UniAsset. Prewarm and Acquire take a callback script and a
 * method name string rather than returning an instance. Release and ReleaseAfter take the pooled
 * instance's own script. Limits, clearing and counts are set per asset.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    public interface IPoolUtil
    {
        void Prewarm(RuntimeData.UniAsset asset, int count, AssemblyInstance callbackScript, string callbackMethod);
        void Acquire(RuntimeData.UniAsset asset, string name, AssemblyInstance callbackScript, string callbackMethod, UniData refData);
        void Release(AssemblyInstance instanceScript);
        void ReleaseAfter(AssemblyInstance instanceScript, float seconds);
        void SetPoolLimit(RuntimeData.UniAsset asset, int maxInstances);
        void ClearPool(RuntimeData.UniAsset asset);
        int GetPooledCount(RuntimeData.UniAsset asset);
    }
}

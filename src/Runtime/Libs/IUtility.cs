/*
 * Declares script reflection and asset helpers. A method on an AssemblyInstance is called by name
 * with a UniData refData, either at once with a UniData result or after a float delay with no
 * result.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 实用工具接口
    /// </summary>
    public interface IUtility
    {
        UniData CallMethod(AssemblyInstance script, string methodName, UniData refData);

        /// <summary>
        /// HasMethod takes the same script and name, so a caller can test for a method before
        /// calling CallMethod.
        /// </summary>
        bool HasMethod(AssemblyInstance script, string mehodName);

        void CallMethodDelayed(AssemblyInstance script, string methodName, UniData refData, float delay);

        string GetAssetName(UniData asset);

        string GetAssetType(UniData asset);

        void LoadAssetAndCallback(UniData asset, AssemblyInstance callbackScript, string callbackMethod);

        string GenerateUniqueID();

        void AddLineRenderer(AssemblyInstance script);

        void AddTrailRenderer(AssemblyInstance script);

        void AddOutline(AssemblyInstance script);

        void RefreshOutlineMesh(AssemblyInstance script);

        float GetMotionDuration(UniData asset);

        void SetCursorVisibility(bool state);

        bool GetCursorVisibility();
    }
}

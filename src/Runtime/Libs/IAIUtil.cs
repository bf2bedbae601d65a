/*
 * Declares the navigation contract for NPC controllers. Most members take an AssemblyInstance for
 * the controller or for the caller. The navmesh queries at the end take only positions, radii and
 * widths. The only results are a success flag from SetNavigationTarget, a sampled position, a
 * navmesh presence check, a path length and a debug string.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IAIUtil
    {
        void GenerateNavigation(AssemblyInstance npcController);
        void AddNpcController(AssemblyInstance npcController);
        void UpdateAgentDimensions(AssemblyInstance npcController);
        bool SetNavigationTarget(AssemblyInstance npcController, Vector3 position);
        void AddTargetObject(AssemblyInstance npcController, AssemblyInstance target);
        void RemoveTargetObject(AssemblyInstance npcController, AssemblyInstance target);
        void StartNavigation(AssemblyInstance npcController);
        void StopNavigation(AssemblyInstance npcController);
        void AssignTargetsAutomatically(AssemblyInstance npcController, string targetTag);
        void ResetSettings(AssemblyInstance npcController);
        void ExternalEvent(AssemblyInstance npcController, int eventCode, object value);
        void RebuildNavmesh(AssemblyInstance caller);
        void SetNavmeshAutoRebuild(AssemblyInstance caller, bool enabled, float interval);
        /// <summary>
        /// SampleNavmeshPosition returns only a Vector3 with no success flag, so the returned type
        /// cannot show a failed sample; HasNavmesh is the separate check.
        /// </summary>
        Vector3 SampleNavmeshPosition(Vector3 center, float radius);
        bool HasNavmesh();
        float GetPathLength(Vector3 from, Vector3 to);
        void AddNavmeshLink(Vector3 start, Vector3 end, float width, bool climb);
        string GetNavmeshDebug();
    }
}

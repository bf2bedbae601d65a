/*
 * Declares camera setup per script instance, reads of the active camera and its position and
 * rotation, and one global blend time in seconds.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface ICameraUtil
    {
        void AddCamera(AssemblyInstance script);
        UniObject GetActiveCamera();
        Vector3 GetActiveCameraPosition();
        Quaternion GetActiveCameraRotation();
        void SetCameraBlendTime(float seconds);
    }
}

/*
 * Declares rigid-body control on script instances and raycasts into the scene. Force and torque
 * each come as an overload taking x, y and z and an overload taking a Vector3, both with an int
 * mode. Raycast returns a UniDictionary for one hit and RaycastAll returns a UniList. Each has
 * three overloads: no filter, one tag string, or a UniList of tags. None of the raycasts takes a
 * script instance.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IPhysicsUtil
    {
        void AddPhysics(AssemblyInstance script);
        void AddForce(AssemblyInstance script, float x, float y, float z, int mode);
        void AddForce(AssemblyInstance script, Vector3 force, int mode);
        Vector3 GetVelocity(AssemblyInstance script);
        void SetVelocity(AssemblyInstance script, Vector3 velocity);
        /// <summary>
        /// Has the same signature as AddMovingPlatform in IGameUtil.
        /// </summary>
        void AddMovingPlatform(AssemblyInstance script);
        void AddTorque(AssemblyInstance script, float x, float y, float z, int mode);
        void AddTorque(AssemblyInstance script, Vector3 force, int mode);
        Vector3 GetAngularVelocity(AssemblyInstance script);
        void SetAngularVelocity(AssemblyInstance script, Vector3 velocity);
        UniDictionary Raycast(Vector3 position, Vector3 direction, float maxDistance);
        UniDictionary Raycast(Vector3 position, Vector3 direction, float maxDistance, string tag);
        UniDictionary Raycast(Vector3 position, Vector3 direction, float maxDistance, UniList tags);
        UniList RaycastAll(Vector3 position, Vector3 direction, float maxDistance);
        UniList RaycastAll(Vector3 position, Vector3 direction, float maxDistance, string tag);
        UniList RaycastAll(Vector3 position, Vector3 direction, float maxDistance, UniList tags);
        void SetCenterOfMass(AssemblyInstance script, Vector3 center);
    }
}

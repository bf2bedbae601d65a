/*
 * Declares collider setup on a script instance for five shapes, plus a switch that turns ignoring
 * collisions on or off against a UniList of tags.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    public interface IColliderUtil
    {
        void AddBoxCollider(AssemblyInstance script);
        void AddCapsuleCollider(AssemblyInstance script);
        void AddSphereCollider(AssemblyInstance script);
        void AddMeshCollider(AssemblyInstance script);
        void AddWheelCollider(AssemblyInstance script);
        void SetIgnoreCollisions(AssemblyInstance script, UniList tags, bool ignoreCollision);
    }
}

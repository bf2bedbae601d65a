/*
 * Declares Quaternion helpers: identity, building from three floats, slerp between quaternions or
 * between vectors, a look rotation, Euler from a vector, and conversion back to a Vector3.
 */
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IQuaternionUtil
    {
        Quaternion Identity();
        Quaternion New(float x, float y, float z);
        Quaternion Slerp(Quaternion from, Quaternion to, float speed);
        Quaternion SlerpV3(Vector3 from, Vector3 to, float speed);
        Quaternion LookRotation(Vector3 direction, Vector3 up);
        Quaternion Euler(Vector3 vector);
        Vector3 ToVector(Quaternion rotation);
    }
}

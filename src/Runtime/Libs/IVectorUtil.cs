/*
 * Declares Vector3 helpers that scripts call instead of working on vectors directly. They cover
 * fixed direction constants, construction, interpolation, length, normalization, cross and dot
 * products, projection, component access and distance.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 向量工具接口
    /// </summary>
    public interface IVectorUtil
    {
        Vector3 Zero();
        Vector3 Up();
        Vector3 Down();
        Vector3 Left();
        Vector3 Right();
        Vector3 Forward();
        Vector3 Back();
        Vector3 One();
        Vector3 New(float x, float y, float z);
        /// <summary>
        /// Lerp and SmoothLerp take a parameter named speed, not an interpolation fraction.
        /// </summary>
        Vector3 Lerp(Vector3 from, Vector3 to, float speed);
        Vector3 SmoothLerp(Vector3 from, Vector3 to, float speed);
        float Magnitude(Vector3 vector);
        Vector3 Normalized(Vector3 vector);
        Vector3 Cross(Vector3 vector1, Vector3 vector2);
        float Dot(Vector3 vector1, Vector3 vector2);
        Vector3 Project(Vector3 vector, Vector3 normal);
        float X(Vector3 vector);
        float Y(Vector3 vector);
        float Z(Vector3 vector);
        float Distance(Vector3 a, Vector3 b);
    }
}

/*
 * Declares math helpers for scripts, most of which share their names and parameters with members
 * of UnityEngine.Mathf. PI, Epsilon, Infinity, NegativeInfinity, Deg2Rad and Rad2Deg are methods
 * here rather than fields. Seeded random numbers come from Random and InitSeed, Perlin noise comes
 * in one, two and three dimensions, and MaxInt and MinInt give int versions of Max and Min.
 */
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IMath
    {
        float Abs(float f);
        float Acos(float f);
        bool Approximately(float a, float b);
        float Asin(float f);
        float Atan(float f);
        float Atan2(float y, float x);
        float Ceil(float f);
        int CeilToInt(float f);
        float Clamp(float value, float min, float max);
        float Clamp01(float value);
        float ClosestPowerOfTwo(int value);
        float Cos(float f);
        float Deg2Rad();
        float DeltaAngle(float current, float target);
        float Epsilon();
        float Exp(float power);
        float Floor(float f);
        int FloorToInt(float f);
        float GammaToLinearSpace(float value);
        float Infinity();
        float InverseLerp(float a, float b, float value);
        bool IsPowerOfTwo(int value);
        float Lerp(float a, float b, float t);
        float LerpAngle(float a, float b, float t);
        float LerpUnclamped(float a, float b, float t);
        float LinearToGammaSpace(float value);
        /// <summary>
        /// Ln takes only the value, Log takes the value and a base p, and Log10 fixes the base at
        /// ten.
        /// </summary>
        float Ln(float f);
        float Log(float f, float p);
        float Log10(float f);
        float Max(float a, float b);
        float Min(float a, float b);
        float MoveTowards(float current, float target, float maxDelta);
        float MoveTowardsAngle(float current, float target, float maxDelta);
        float NegativeInfinity();
        int NextPowerOfTwo(int value);
        float PerlinNoise(float x, float y);
        float PI();
        float PingPong(float t, float length);
        float Pow(float f, float p);
        float Rad2Deg();
        float Repeat(float t, float length);
        float Round(float f);
        int RoundToInt(float f);
        float Sign(float f);
        float Sin(float f);
        float SmoothStep(float from, float to, float t);
        float Sqrt(float f);
        float Tan(float f);
        /// <summary>
        /// Random has a float overload and an int overload, and InitSeed sets the seed as an int.
        /// </summary>
        float Random(float a, float b);
        int Random(int a, int b);
        void InitSeed(int seed);
        /// <summary>
        /// Takes currentVelocity by value and returns a Vector3 rather than the float that
        /// Mathf.SmoothDamp returns, so any updated velocity can reach the caller only through the
        /// returned vector.
        /// </summary>
        Vector3 SmoothDamp(float current, float target, float currentVelocity, float smoothTime, float maxSpeed, float deltaTime);
        int MaxInt(int a, int b);
        int MinInt(int a, int b);
        float Perlin1D(float x);
        float Perlin3D(float x, float y, float z);
    }
}

/*
 * Declares light setup on a script instance, plus sky, median and ground colors and fog settings
 * that take no instance.
 */
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface ILightUtil
    {
        void AddLight(AssemblyInstance script);
        
        void SetSkyColor(Color color);
        void SetMedianColor(Color color);
        void SetGroundColor(Color color);
        void SetFog(bool enable);
        void SetFogDensity(float amount);
        void SetFogColor(Color color);
    }
}

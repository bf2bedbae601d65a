/*
 * Declares appearance changes on a script instance: color as floats or a Color, a shader chosen by
 * int, UniData textures, tiling and offset, and visibility with an option for sub-items.
 * SetTextureSettings is the only member without an instance; it sets filter and wrap modes on a
 * texture as ints.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IRenderUtil
    {
        void SetColor(AssemblyInstance script, float r, float g, float b, float a);
        void SetColor(AssemblyInstance script, Color color);
        void SetMaterial(AssemblyInstance script, int shader, UniData texture);
        void SetShader(AssemblyInstance script, int shader);
        void SetTexture(AssemblyInstance script, UniData texture);
        void SetTextureSettings(UniData texture, int filterMode, int wrapModeU, int wrapModeV);
        void SetTextureTiling(AssemblyInstance script, Vector3 tiling);
        void SetTextureOffset(AssemblyInstance script, Vector3 offset);
        void SetVisibility(AssemblyInstance script, bool visible, bool includeSubItems);
        void SetColorDeep(AssemblyInstance script, Color color);
    }
}

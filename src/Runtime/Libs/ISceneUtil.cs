/*
 * Declares loading a scene given as UniData, optionally additive, and an Unload that takes no
 * arguments.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    public interface ISceneUtil
    {
        void Load(UniData scene, bool additive);
        void Unload();
    }
}

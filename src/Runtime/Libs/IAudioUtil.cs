/*
 * Declares audio playback: UniData assets play as 2D or positioned 3D sounds, while Play, Stop,
 * Pause and SetPitch act on a script instance of the kind AddAudioPlayer takes.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface IAudioUtil
    {
        void AddAudioPlayer(AssemblyInstance script);
        void Play2DAudio(UniData asset, float volume);
        void Play3DAudio(UniData asset, Vector3 position, float volume);
        /// <summary>
        /// Extends the shorter 3D overload with a distribution mode passed as a plain int and a
        /// minimum and maximum distance.
        /// </summary>
        void Play3DAudio(UniData asset, Vector3 position, float volume, int distributionMode, float minDistance, float maxDistance);
        void Play(AssemblyInstance script);
        void Stop(AssemblyInstance script);
        void Pause(AssemblyInstance script);
        void SetAudioActivition(bool enabled);
        void SetPitch(AssemblyInstance script, float value);
    }
}

/*
 * Declares character control. AddCharacter and AddActionCharacter each take a script instance. The
 * other members drive that instance through input axes, int-coded movement, expressions, actions
 * and IK goals, named motions, a follower camera and velocity. Motions are added from UniData
 * assets, optionally under a name, and are later played or looped by a name string. PlayMotion
 * names its callback as a method string and takes no separate callback script.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    public interface ICharacterUtil
    {
        void AddCharacter(AssemblyInstance script);
        void SetInput(AssemblyInstance script, float xAxis, float yAxis);
        void SetMovement(AssemblyInstance script, int movement);
        void SetFacialExpression(AssemblyInstance script, int expression);
        void PlayAction(AssemblyInstance script, int action);
        /// <summary>
        /// This overload takes no name, yet PlayMotion looks motions up by a string.
        /// </summary>
        void AddMotion(AssemblyInstance script, UniData motionAsset);
        void AddMotion(AssemblyInstance script, UniData motionAsset, string name);
        void PlayMotion(AssemblyInstance script, string motion, bool stopPreviousAction, string callbackMethod, bool useGravity);
        /// <summary>
        /// The same as the five-argument PlayMotion, plus an int avatar mask type.
        /// </summary>
        void PlayMotion(AssemblyInstance script, string motion, bool stopPreviousAction, string callbackMethod, bool useGravity, int avatarMaskType);
        void SetRunningState(AssemblyInstance script, bool state);
        /// <summary>
        /// Takes two instances, the script and the character, plus a bone given as an int and
        /// position and rotation vectors.
        /// </summary>
        void AttachAccessory(AssemblyInstance script, AssemblyInstance character, int bone, Vector3 positon, Vector3 rotation);
        void SetRotation(AssemblyInstance script, Vector3 rotation);
        void Stop(AssemblyInstance script);
        void Start(AssemblyInstance script);
        void AddActionCharacter(AssemblyInstance script);
        void SetInputAction(AssemblyInstance script, int action, bool state);
        void SetFollowerCamera(AssemblyInstance script, AssemblyInstance camera);
        void ResetTransform(AssemblyInstance script, Vector3 position, Vector3 rotation);
        void SetIKState(AssemblyInstance script, bool enable);
        /// <summary>
        /// IK goals are chosen by int in both SetIKWeights and SetIKGoal, while SetIKState turns IK
        /// as a whole on or off.
        /// </summary>
        void SetIKWeights(AssemblyInstance script, int goal, float positionWeight, float rotationWeight);
        void SetIKGoal(AssemblyInstance script, int goal, AssemblyInstance target);
        void AddVelocity(AssemblyInstance script, Vector3 velocity, bool local);
        Vector3 GetVelocity(AssemblyInstance script);
        void AddPlayerTag(AssemblyInstance script);
        /// <summary>
        /// Custom loop motions have their own add, play and stop members, separate from AddMotion
        /// and PlayMotion, and both the add and the play member take a speed.
        /// </summary>
        void AddCustomLoopMotion(AssemblyInstance script, UniData motion, float speed);
        void PlayCustomLoopMotion(AssemblyInstance script, string motion, float speed);
        void StopCustomLoopMotion(AssemblyInstance script);
    }
}

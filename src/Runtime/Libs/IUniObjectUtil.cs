/*
 * Declares scene-object operations in which each call takes an AssemblyInstance script as the
 * handle for the object it acts on, covering transform, activation, naming, hierarchy and script
 * lookup. Only Instantiate, InstantiateAndCallback, InstantiateWithViewID, New and
 * FindUniObjectsByTag work without one, starting from an asset, a name or a tag.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// UniObject工具接口
    /// </summary>
    public interface IUniObjectUtil
    {
        bool Instantiate(UniData asset, string name);

        /// <summary>
        /// Instantiate returns only a bool, while this overload also names a callbackScript and
        /// callbackMethod and takes a refData value. InstantiateWithViewID adds an int viewID to
        /// these same parameters.
        /// </summary>
        bool InstantiateAndCallback(UniData asset, string name, AssemblyInstance callbackScript, string callbackMethod, UniData refData);

        void SetPosition(AssemblyInstance script, Vector3 position);

        Vector3 GetPosition(AssemblyInstance script);

        /// <summary>
        /// Local rotation is passed as a Quaternion, but GetWorldRotation and SetWorldRotation use
        /// a Vector3.
        /// </summary>
        void SetRotation(AssemblyInstance script, Quaternion rotation);

        Quaternion GetRotation(AssemblyInstance script);

        void SetScale(AssemblyInstance script, Vector3 scale);

        Vector3 GetScale(AssemblyInstance script);

        /// <summary>
        /// Activation is split three ways: UniObject activation with a getter and setter,
        /// SetActivation with no getter, and per-script activation through GetScriptActivation and
        /// SetScriptActivation.
        /// </summary>
        bool GetUniObjectActivation(AssemblyInstance script);

        void SetUniObjectActivation(AssemblyInstance script, bool enabled);

        int GetNumberOfComponents(AssemblyInstance script);

        void Destroy(AssemblyInstance script);

        string GetName(AssemblyInstance script);

        void SetName(AssemblyInstance script, string name);

        void SetActivation(AssemblyInstance script, bool enabled);

        void Translate(AssemblyInstance script, float x, float y, float z);

        AssemblyInstance GetUniObject(AssemblyInstance script);

        AssemblyInstance AttachScript(AssemblyInstance script, string name);

        bool DetachScript(AssemblyInstance script);

        AssemblyInstance GetScriptByIndex(AssemblyInstance script, int index);

        AssemblyInstance GetScriptByName(AssemblyInstance script, string name);

        bool GetScriptActivation(AssemblyInstance script);

        void SetScriptActivation(AssemblyInstance script, bool enabled);

        /// <summary>
        /// The four LookAt overloads aim at a target with an offset, at a fixed point, at a target
        /// with a speed, or at a target with both an offset and a speed.
        /// </summary>
        void LookAt(AssemblyInstance script, AssemblyInstance target, Vector3 offset);

        void LookAt(AssemblyInstance script, Vector3 point);

        void LookAt(AssemblyInstance script, AssemblyInstance target, float speed);

        void LookAt(AssemblyInstance script, AssemblyInstance target, Vector3 offset, float speed);

        void Rotate(AssemblyInstance script, float x, float y, float z);

        Vector3 GetWorldPosition(AssemblyInstance script);

        void SetWorldPosition(AssemblyInstance script, Vector3 position);

        Vector3 Forward(AssemblyInstance script);

        Vector3 Right(AssemblyInstance script);

        Vector3 Up(AssemblyInstance script);

        void SetParent(AssemblyInstance script, AssemblyInstance parent);

        UniList GetChilds(AssemblyInstance script);

        void Add3DText(AssemblyInstance script);

        AssemblyInstance GetParent(AssemblyInstance script);

        Vector3 GetWorldRotation(AssemblyInstance script);

        void SetWorldRotation(AssemblyInstance script, Vector3 position);

        AssemblyInstance New(string name);

        /// <summary>
        /// The InChildren, InParents and ByName lookups each come in a single-result form and a
        /// UniList form.
        /// </summary>
        AssemblyInstance GetScriptInChildren(AssemblyInstance script, string name);

        AssemblyInstance GetScriptInParents(AssemblyInstance script, string name);

        UniList GetScriptsByName(AssemblyInstance script, string name);

        UniList GetScriptsInChildren(AssemblyInstance script, string name);

        UniList GetScriptsInParents(AssemblyInstance script, string name);

        UniList FindUniObjectsByTag(string tag);

        bool InstantiateWithViewID(UniData asset, string name, AssemblyInstance callbackScript, string callbackMethod, UniData refData, int viewID);
    }
}

/*
 * Declares string round trips for script instances and for UniData values, plus cloning,
 * class-name lookup and JSON conversion. DeserializeInto loads data into an existing instance and
 * reports success as a bool.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 序列化工具接口
    /// </summary>
    public interface ISerializationUtil
    {
        string Serialize(AssemblyInstance instance);
        AssemblyInstance Deserialize(string data);
        bool DeserializeInto(AssemblyInstance instance, string data);
        string SerializeData(UniData value);
        UniData DeserializeData(string data);
        AssemblyInstance Clone(AssemblyInstance instance);
        string GetClassName(AssemblyInstance instance);
        string ToJson(UniData value);
        UniData FromJson(string json);
    }
}

/*
 * Declares UniDictionary operations keyed and valued by UniData, with an optional size in New. Add
 * and Set both take a key and a value, and Keys and Values return UniLists. ForEach takes a script
 * instance, a method name string and an extra UniData value, the same shape as IListUtil.ForEach.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    public interface IDictionaryUtil
    {
        RuntimeData.UniDictionary New();
        RuntimeData.UniDictionary New(int size);
        void Add(RuntimeData.UniDictionary dictionary, UniData key, UniData value);
        bool Remove(RuntimeData.UniDictionary dictionary, UniData key);
        bool ContainsKey(RuntimeData.UniDictionary dictionary, UniData key);
        bool ContainsValue(RuntimeData.UniDictionary dictionary, UniData value);
        int Count(RuntimeData.UniDictionary dictionary);
        void Clear(RuntimeData.UniDictionary dictionary);
        UniData Get(RuntimeData.UniDictionary dictionary, UniData key);
        void Set(RuntimeData.UniDictionary dictionary, UniData key, UniData value);
        RuntimeData.UniList Keys(RuntimeData.UniDictionary dictionary);
        RuntimeData.UniList Values(RuntimeData.UniDictionary dictionary);
        void ForEach(RuntimeData.UniDictionary dictionary, AssemblyInstance script, string callMethod, UniData value);
    }
}

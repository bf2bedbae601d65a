/*
 * Declares UniList operations with UniData items and int indexes. Find, FindLast, FindAll, Sort
 * and ForEach take a script instance, a method name string and an extra UniData value in place of
 * delegates. Remove and Contains return a bool, and Set also returns a UniData.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    public interface IListUtil
    {
        RuntimeData.UniList New();
        RuntimeData.UniList New(int size);
        void Add(RuntimeData.UniList list, UniData item);
        void Insert(RuntimeData.UniList list, int index, UniData item);
        bool Remove(RuntimeData.UniList list, UniData item);
        void RemoveAt(RuntimeData.UniList list, int index);
        bool Contains(RuntimeData.UniList list, UniData item);
        int Count(RuntimeData.UniList list);
        void Clear(RuntimeData.UniList list);
        UniData Get(RuntimeData.UniList list, int index);
        UniData Set(RuntimeData.UniList list, int index, UniData item);
        int IndexOf(RuntimeData.UniList list, UniData item);
        UniData First(RuntimeData.UniList list);
        UniData Last(RuntimeData.UniList list);
        /// <summary>
        /// Find and FindLast return one UniData and FindAll returns a UniList; all three name their
        /// filter as a method on the given script and pass filterValue along with it.
        /// </summary>
        UniData Find(RuntimeData.UniList list, AssemblyInstance script, string filterMethod, UniData filterValue);
        UniData FindLast(RuntimeData.UniList list, AssemblyInstance script, string filterMethod, UniData filterValue);
        RuntimeData.UniList FindAll(RuntimeData.UniList list, AssemblyInstance script, string filterMethod, UniData filterValue);
        /// <summary>
        /// Sort returns a bool and names its comparison as a method on the script; its last
        /// argument is also called filterValue.
        /// </summary>
        bool Sort(RuntimeData.UniList list, AssemblyInstance script, string sortMethod, UniData filterValue);
        void ForEach(RuntimeData.UniList list, AssemblyInstance script, string callMethod, UniData value);
    }
}

/*
 * Registers classes and enums by full namespace string, one list per namespace, and refuses a
 * second item with the same name in the same namespace.
 */
using System;
using System.Collections.Generic;

namespace Mivalix.Assemblies{
    public class NamespaceGlobal{
        public Dictionary<string, List<AssemblyItem>> namespaces = new Dictionary<string, List<AssemblyItem>>();
        
        /// <summary>
        /// After adding it returns null; on a clash with an existing class or enum it returns that
        /// item's project file path and adds nothing. The namespace list is created even when the
        /// add is refused.
        /// </summary>
        public string AddAssembly(AssemblyItem item){
            if(!namespaces.ContainsKey(item.namespaces.namespaces)){
                namespaces.Add(item.namespaces.namespaces, new List<AssemblyItem>());
            }
            List<AssemblyItem> existingList = namespaces[item.namespaces.namespaces].FindAll(obj => obj.namespaces.namespaces == item.namespaces.namespaces && obj.name == item.name);
            if(existingList.Count > 0){
                if(existingList[0].kind == AssemblyKind.Enum){
                    return ((Enum)existingList[0]).script.projectItem.FullPathName;
                }else if(existingList[0].kind == AssemblyKind.Class){
                    return ((Class)existingList[0]).script.projectItem.FullPathName;
                }
            }
            namespaces[item.namespaces.namespaces].Add(item);
            return null;
        }
        /// <summary>
        /// Removes every entry whose FullClassPath matches and drops the namespace key once its
        /// list is empty; AddAssembly recreates the key on next use.
        /// </summary>
        public void RemoveAssembly(AssemblyItem item){
            if(namespaces.ContainsKey(item.namespaces.namespaces)){
                List<AssemblyItem> list = namespaces[item.namespaces.namespaces];
                if(list != null){
                    list.RemoveAll(x => x.FullClassPath == item.FullClassPath);
                    if(namespaces[item.namespaces.namespaces].Count == 0){
                        namespaces.Remove(item.namespaces.namespaces);
                    }
                }
            }
        }
        public void Clear(){
            namespaces.Clear();
        }
    }
}

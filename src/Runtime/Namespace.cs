/*
 * Models a tree of code items with their places in source files, plus per-file breakpoint storage.
 * Assembly nodes link down through subs and up through parent, while id and pid give each node and
 * its parent a string identity. The tree links are marked to be skipped by serialization. Script
 * holds a file's name and text, Addr refers to a script, and DebuggingData keeps breakpoint
 * positions per ProjectItem behind one lock.
 */
using System;
using System.Collections.Generic;
using Mivalix.Runtime;
using Mivalix.RuntimeData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivalix.Runtime
{
    /// <summary>
    /// Json.NET uses AssemblyItemConverter for this type. The tree links, baseAssembly,
    /// isFramework, returnAssembly and signature carry [NonSerialized] and [JsonIgnore].
    /// </summary>
    [Serializable()]
    [JsonConverter(typeof(AssemblyItemConverter))]
    public class Assembly
    {
        public string id;
        public string pid;
        public AssemblyKind kind;
        public Addr addr;
        public string name, fullname;
        [NonSerialized()] [JsonIgnore] public bool isFramework;
        [NonSerialized()] [JsonIgnore] public List<Assembly> subs;
        [NonSerialized()] [JsonIgnore] public string baseAssembly;
        [NonSerialized()] [JsonIgnore] public Assembly parent;
        /// <summary>
        /// ResolveOperandTypes reads this node's name or kind to type method and property operands.
        /// </summary>
        [NonSerialized()] [JsonIgnore] public Assembly returnAssembly;
        [NonSerialized()] [JsonIgnore] public string signature = "";

        /// <summary>
        /// Overwrites any existing id with a newly generated one.
        /// </summary>
        protected void AssignId() { id = Mivalix.Shared.Methods.GenerateUniqueContextId(); }
        
        /// <summary>
        /// Attaches assembly as a child: sets its parent, creates subs on first use, gives the
        /// child a fresh id, and copies this node's current id into its pid. Because pid is copied
        /// at call time, the parent needs its own id before children are added.
        /// </summary>
        public void AddSubAssembly(Assembly assembly)
        { 
            assembly.parent = this; 
            if(subs == null) { subs = new List<Assembly>();}
            subs.Add(assembly);

            ///////////////////////////////////////
            // Assign Id and Parent Id:
            assembly.AssignId(); assembly.pid = id;
            ///////////////////////////////////////
        }
    }

    [Serializable()]
    public class Namespace: Assembly
    {
        public List<Using> usings = new List<Using>();

        /// <summary>
        /// A new Namespace is named after Globals.globalNamespace, "Global".
        /// </summary>
        public Namespace() { name = Globals.globalNamespace; kind = AssemblyKind.Namespace;}
    }

    [Serializable()]
    public class Using: Assembly
    {
        public int index;

        public Using() { kind = AssemblyKind.Using; }
    }

    [Serializable()]
    public class Addr
    {
        public bool l;
        public int c, o;
        public bool n;  

        [NonSerialized()] public Script script;
        [NonSerialized()] public int start, end;
        [NonSerialized()] public AssemblyKind kind;

        /// <summary>
        /// Maps isLibrary to l, classOrder to c and objectOrder to o, and leaves n at false. The
        /// script, start, end and kind fields are marked [NonSerialized].
        /// </summary>
        public Addr(bool isLibrary, int classOrder, int objectOrder, Script script, int start, int end, AssemblyKind kind)
        {
            this.l = isLibrary;
            this.c = classOrder;
            this.o = objectOrder;
            this.script = script;
            this.start = start;
            this.end = end;
            this.kind = kind;
        }
    }

    public class Script
    {
        public string fileName, code;
        public ProjectItem projectItem;

        public Script(string fileName, string code, ProjectItem projectItem = null)
        {
            this.projectItem = projectItem;
            this.fileName = fileName;
            this.code = code;
        }
    }

    public class DebuggingData
    {
        /// <summary>
        /// Keys are ProjectItems and values the breakpoint positions in that file. The methods
        /// below never add a duplicate position, and a key remains after its list is emptied.
        /// </summary>
        public Dictionary<ProjectItem, List<int>> breakPoints = new Dictionary<ProjectItem, List<int>>();
        /// <summary>
        /// Every method holds this lock for its whole body, so each add, toggle or query sees a
        /// consistent dictionary.
        /// </summary>
        readonly object gate = new object();
        public void AddBreakPoint(ProjectItem projectItem, int index)
        {
            lock (gate)
            {
                if (!breakPoints.ContainsKey(projectItem))
                {
                    breakPoints.Add(projectItem, new List<int>());
                }

                List<int> breakPointsInFile = breakPoints[projectItem];
                if (!breakPointsInFile.Contains(index))
                {
                    breakPointsInFile.Add(index);
                }
            }
        }

        /// <summary>
        /// Toggles a breakpoint: adds index when absent and removes it when present. It creates the
        /// entry for a new ProjectItem first, so that key stays even after a later toggle empties
        /// the list.
        /// </summary>
        public void AddOrRemoveBreakPoint(ProjectItem projectItem, int index)
        {
            lock (gate)
            {
                if (!breakPoints.ContainsKey(projectItem))
                {
                    breakPoints.Add(projectItem, new List<int>());
                }

                List<int> breakPointsInFile = breakPoints[projectItem];

                if (!breakPointsInFile.Contains(index))
                {
                    breakPointsInFile.Add(index);
                }
                else
                {
                    breakPointsInFile.Remove(index);
                }
            }
        }

        /// <summary>
        /// Does nothing for an unknown ProjectItem or an index that is not set.
        /// </summary>
        public void RemoveBreakPoint(ProjectItem projectItem, int index)
        {
            lock (gate)
            {
                if (!breakPoints.ContainsKey(projectItem))
                {
                    return;
                }

                List<int> breakPointsInFile = breakPoints[projectItem];

                if (breakPointsInFile.Contains(index))
                {
                    breakPointsInFile.Remove(index);
                }
            }
        }

        /// <summary>
        /// Empties that file's list but keeps its key; ClearAll drops every key.
        /// </summary>
        public void ClearBreakPoints(ProjectItem projectItem)
        {
            lock (gate)
            {
                if (!breakPoints.ContainsKey(projectItem))
                {
                    return;
                }

                List<int> breakPointsInFile = breakPoints[projectItem];
                
                breakPointsInFile.Clear();

            }
        }

        public void ClearAll()
        {
            lock (gate)
            {
                breakPoints.Clear();
            }
        }

        public bool HasDebugAtPosition(ProjectItem projectItem, int index)
        {
            lock (gate)
            {
                if (!breakPoints.ContainsKey(projectItem))
                {
                    return false;
                }

                List<int> breakPointsInFile = breakPoints[projectItem];

                return breakPointsInFile.Contains(index);
            }
        }

        /// <summary>
        /// Checks for any breakpoint inside the inclusive range indexStart..indexEnd. With
        /// breakpoints {10, 25}, the range 20..30 returns true and 26..30 returns false.
        /// </summary>
        public bool HasDebugAtLine(ProjectItem projectItem, int indexStart, int indexEnd)
        {
            lock (gate)
            {
                if (!breakPoints.ContainsKey(projectItem))
                {
                    return false;
                }

                List<int> breakPointsInFile = breakPoints[projectItem];

                return breakPointsInFile.Exists(x => x >= indexStart && x <= indexEnd);
            }
        }
    }
}

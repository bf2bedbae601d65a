/*
 * Defines the compiled form of a script: Enum, EnumItem and Method nodes of the assembly tree, the
 * Context/Op/Att tree a method body is stored as, and ProjectAssembly, the registry of assemblies
 * and libraries. A Context holds an ordered list of Op, and each Op holds typed Att attributes. A
 * Context attribute nests another Context whose parent is the op's owning context, and GetProperty
 * walks outward along that chain. Fields marked NonSerialized and JsonIgnore are runtime-only:
 * after loading, Att rebuilds value from val, and Method re-links every nested Context to itself.
 * ProjectAssembly gives each added assembly an Addr from its list position and remembers name
 * lookups until cleared.
 */
using System;
using System.Collections.Generic;
using Mivalix.RuntimeData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivalix.Runtime
{
    [Serializable]
    public class Enum : Assembly
    {
        [NonSerialized]
        [JsonIgnore]
        public Script script;

        public Enum()
        {
            this.kind = AssemblyKind.Enum;
        }
    }

    [Serializable]
    public class EnumItem : Assembly
    {
        public EnumItem()
        {
            this.kind = AssemblyKind.EnumItem;
        }
    }

    [Serializable]
    public class Method : Assembly
    {
        /// <summary>
        /// Root of the method body; it is serialized and re-pointed at this method after
        /// deserialization.
        /// </summary>
        public Context context;
        
        [NonSerialized]
        [JsonIgnore]
        public string type;
        
        [NonSerialized]
        [JsonIgnore]
        public int index;

        [NonSerialized]
        [JsonIgnore]
        public UniData[] parameters;

        [NonSerialized]
        [JsonIgnore]
        public object contextScope;

        /// <summary>
        /// Variable ids in the order they were added; GetVarIndex maps an id to its position here.
        /// </summary>
        public List<int> vars;

        [NonSerialized]
        [JsonIgnore]
        public List<Property> properties;

        [NonSerialized]
        [JsonIgnore]
        public bool isTaskMethod;
        
        [NonSerialized]
        [JsonIgnore]
        public bool isNetworkMethod;

        [NonSerialized]
        [JsonIgnore]
        public int subsCount;

        [NonSerialized]
        [JsonIgnore]
        public int[] subOrders;

        [NonSerialized]
        [JsonIgnore]
        public int[] subClassOrders;

        // Per-method-body compiled view.
        [NonSerialized]
        [JsonIgnore]
        public CompiledMethod compiled;

        /// <summary>
        /// Remembers GetVarIndex results, including -1 for ids not present in vars.
        /// </summary>
        private Dictionary<int, int> varsCache = new Dictionary<int, int>();

        public Method()
        {
            this.kind = AssemblyKind.Method;
        }
        /// <summary>
        /// vars must be non-null. A result is stored on first lookup and never refreshed, so every
        /// id should be added through AddMethodVariable before lookups begin. Example: vars [7, 3]
        /// gives GetVarIndex(3) = 1 and GetVarIndex(9) = -1, and both are kept.
        /// </summary>
        public int GetVarIndex(int varIndex)
        {
            if (varsCache.TryGetValue(varIndex, out var index))
            {
                return index;
            }

            index = vars.IndexOf(varIndex);
            varsCache[varIndex] = index;
            return index;
        }

        public void AddMethodVariable(int index, Property property)
        {
            if (this.vars == null)
            {
                this.vars = new List<int>();
            }

            this.vars.Add(index);
            // properties grows only for non-null arguments, so its positions line up with vars
            // only when every call passes a property.
            if (property != null)
            {
                if (this.properties == null)
                {
                    this.properties = new List<Property>();
                }

                this.properties.Add(property);
            }
        }

        /// <summary>
        /// Runs after deserialization, when each Context's excluded method link is still at its
        /// default.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            if (this.context != null)
                this.context.SetMethodSubContext(this);
        }
        public Property GetProperty(string name)
        {
            // parent must be a Class. The first property in subs order named name, "@" + name or
            // "#" + name is returned, so "hp" also finds "@hp" or "#hp".
            Assembly property = ((Class)parent).subs.Find((obj) => obj.kind == AssemblyKind.Property && (obj.name == name || obj.name == "@" + name || obj.name == "#" + name));
            if (property != null)
            {
                return (Property)property;
            }
            return null;
        }
        public Method GetMethod(string name)
        {
            // Same lookup for methods, accepting only the "@" prefix besides the bare name.
            Assembly method = ((Class)parent).subs.Find((obj) => obj.kind == AssemblyKind.Method && (obj.name == name || obj.name == "@" + name));
            if (method != null)
            {
                return (Method)method;
            }

            return null;
        }

        public Event GetEvent(string name)
        {
            // Events match the exact name only.
            Assembly method = ((Class)parent).subs.Find((obj) => obj.kind == AssemblyKind.Event && obj.name == name);
            if (method != null)
            {
                return (Event)method;
            }

            return null;
        }

        /// <summary>
        /// Resolves from the class of context.method, not from this method's own parent.
        /// </summary>
        public Class GetClass(ProjectAssembly definitions, Context context, string name)
        {
            Class cls = (Class)context.method.parent;
            if (cls.name == name) return cls;

            // Walks outward through the namespaces: for each, first its own name as prefix, then
            // each of its usings in order, then its parent. Example: in namespace A with using B,
            // looking up "X" tries "A.X" and then "B.X" before moving to A's parent.
            Namespace ns = (Namespace)cls.parent;
            while (ns != null)
            {
                // A namespace without a name adds no prefix of its own, but its usings are still
                // tried.
                if (ns.name != null)
                {
                    Assembly @class = definitions.assemblies.Find((obj) => obj.kind == AssemblyKind.Class && obj.fullname == ns.name + "." + name);
                    if (@class != null) return (Class)@class;
                }

                if (ns.usings != null)
                {
                    foreach (Using usingItem in ns.usings)
                    {
                        Assembly @class = definitions.assemblies.Find((obj) => obj.kind == AssemblyKind.Class && obj.fullname == usingItem.name + "." + name);
                        if (@class != null) return (Class)@class;
                    }
                }
                ns = (Namespace)ns.parent;
            }

            return null;
        }
        public Library GetLibrary(ProjectAssembly definitions, string name)
        {
            // Searches only definitions.libraries, matching either the short or the full name.
            Assembly library = definitions.libraries.Find((obj) => obj.kind == AssemblyKind.Library && (obj.name == name || obj.fullname == name));
            if (library != null) return (Library)library;
            return null;
        }
        public Enum GetEnum(ProjectAssembly definitions, string name)
        {
            // Enums are looked up in definitions.assemblies by short or full name; the first match
            // in list order wins.
            Assembly en = definitions.assemblies.Find((obj) => obj.kind == AssemblyKind.Enum && (obj.name == name || obj.fullname == name));
            if (en != null) return (Enum)en;
            return null;
        }
    }

    /// <summary>
    /// One operation inside a Context: an Operand code plus its ordered attributes.
    /// </summary>
    [Serializable]
    public class Op
    {
        [NonSerialized]
        [JsonIgnore]
        public Context context;

        [NonSerialized]
        [JsonIgnore]
        public int index;
        
        [NonSerialized]
        [JsonIgnore]
        public string operation;

        public Operand op;

        /// <summary>
        /// Serialized attribute list; attsArray and attsCount beside it are excluded from both
        /// serializers.
        /// </summary>
        public List<Att> atts;

        [NonSerialized]
        [JsonIgnore]
        public Att[] attsArray;

        [NonSerialized]
        [JsonIgnore]
        public int attsCount;

        [NonSerialized]
        [JsonIgnore]
        public bool isNetwork;

        // Cached type of the first attribute.
        [NonSerialized]
        [JsonIgnore]
        public AttType firstAttType;

        [NonSerialized]
        [JsonIgnore]
        public int firstAttAddrO;

        [NonSerialized]
        [JsonIgnore]
        public int firstAttAddrStart;

        [NonSerialized]
        [JsonIgnore]
        public int firstAttIndex;

        /// <summary>
        /// Builds an attribute of the concrete class T, appends it to atts and returns it typed as
        /// T. index is stored on the attribute, and a non-null addr replaces any address copied
        /// from assembly.
        /// </summary>
        public T AddAttribute<T>(Assembly assembly, int index, Addr addr = null)
        {
            if (atts == null)
            {
                atts = new List<Att>();
            }

            // Dispatch is on the exact type, so only Float, Int, Bool, String, Context, Prop, Cls,
            // Lib, Mthd, Evnt, Enm and Null are built here.
            Type type = typeof(T);
            Att att = null;
            if (type == typeof(Float)) att = new Float();
            else if (type == typeof(Int)) att = new Int();
            else if (type == typeof(Bool)) att = new Bool();
            else if (type == typeof(String)) att = new String();
            else if (type == typeof(Context))
            {
                // A nested Context takes the method and command of this op's context, and that
                // context becomes its parent, which lets Context.GetProperty search outward from
                // it.
                var contextAtt = new Context();
                att = contextAtt;
                if (this.context != null)
                {
                    contextAtt.method = this.context.method;
                    contextAtt.cmd = this.context.cmd;
                    contextAtt.parent = this.context;
                }
            }
            else if (type == typeof(Prop))
            {
                // Property, method and event references copy both the assembly name and its Addr.
                // Class, library, enum and null references below copy the name only.
                att = new Prop();
                if (assembly != null)
                {
                    att.value = new UniData(assembly.name);
                    att.addr = assembly.addr;
                }
            }
            else if (type == typeof(Cls))
            {
                att = new Cls();
                if (assembly != null)
                    att.value = new UniData(assembly.name);
            }
            else if (type == typeof(Lib))
            {
                att = new Lib();
                if (assembly != null)
                    att.value = new UniData(assembly.name);
            }
            else if (type == typeof(Mthd))
            {
                att = new Mthd();
                if (assembly != null)
                {
                    att.value = new UniData(assembly.name);
                    att.addr = assembly.addr;
                }
            }
            else if (type == typeof(Evnt))
            {
                att = new Evnt();
                if (assembly != null)
                {
                    att.value = new UniData(assembly.name);
                    att.addr = assembly.addr;
                }
            }
            else if (type == typeof(Enm))
            {
                att = new Enm();
                if (assembly != null)
                {
                    att.value = new UniData(assembly.name);
                }
            }
            else if (type == typeof(Null))
            {
                att = new Null();
                if (assembly != null)
                {
                    att.value = new UniData(assembly.name);
                }
            }
            att.assembly = assembly;

            if (att != null)
            {
                atts.Add(att);
            }

            att.index = index;
            if (addr != null)
            {
                att.addr = addr;
            }
            return (T)Convert.ChangeType(att, typeof(T));
        }
        
        public override string ToString()
        {
            // Prints the runtime type name followed by the operand.
            return base.ToString() + " : " + op.ToString();
        }
    }

    [Serializable]
    [JsonConverter(typeof(AttributeConverter))]
    public class Att
    {
        /// <summary>
        /// Mirrors the subclass: each subclass constructor sets it, and SetMethodSubContext casts
        /// on it.
        /// </summary>
        public AttType type;
        public Addr addr;
        /// <summary>
        /// Serialized form of value, filled in by OnSerializingMethod.
        /// </summary>
        public object val;

        [NonSerialized]
        [JsonIgnore]
        public UniData value;

        [NonSerialized]
        [JsonIgnore]
        public Assembly assembly;

        [NonSerialized]
        [JsonIgnore]
        public int index;
        
        // Cached index into Context.vars for the named-variable fast path.
        [NonSerialized]
        [JsonIgnore]
        public int cachedVarIndex = -1;

        [NonSerialized]
        [JsonIgnore]
        public bool isLibraryCall;

        /// <summary>
        /// Copies the runtime value into val just before serialization, because value itself is
        /// excluded.
        /// </summary>
        [System.Runtime.Serialization.OnSerializing]
        internal void OnSerializingMethod(System.Runtime.Serialization.StreamingContext context)
        {
            val = value.V;
        }
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            // A null val leaves value at its default.
            if (val != null)
            {
                // Arrays are read by position. Vec3 takes three numbers, so [1, 2, 3] becomes
                // Vector3(1, 2, 3); Qua and Col take four; Lst parses each element's JSON text
                // with UniData.Deserialize. A JArray on any other subclass leaves value
                // unassigned.
                if (val is JArray vals)
                {
                    if (this is Vec3)
                    {
                        value = new UniData(new UnityEngine.Vector3((float)vals[0], (float)vals[1], (float)vals[2]));
                        return;
                    }
                    else if (this is Qua)
                    {
                        value = new UniData(new UnityEngine.Quaternion((float)vals[0], (float)vals[1], (float)vals[2], (float)vals[3]));
                        return;
                    }
                    else if (this is Col)
                    {
                        value = new UniData(new UnityEngine.Color((float)vals[0], (float)vals[1], (float)vals[2], (float)vals[3]));
                        return;
                    } else if (this is Lst)
                    {
                        UniList list = new UniList();
                        foreach (JToken val in vals)
                        {
                            UniData data = UniData.Deserialize(val.ToString());
                            list.Add(data);
                        }
                        value = new UniData(list);
                        return;
                    }
                } 
                else
                {
                    switch(type)
                    {
                        // List and Dictionary values that were not arrays are re-parsed from val's
                        // text into a UniList or UniDictionary.
                        case AttType.List:
                            UniList list = JsonConvert.DeserializeObject<UniList>(val.ToString());
                            value = new UniData(list);
                            break;
                        case AttType.Dictionary:
                            UniDictionary dictionary = JsonConvert.DeserializeObject<UniDictionary>(val.ToString());
                            value = new UniData(dictionary);
                            break;
                        default:
                            // Every other type wraps the attribute itself in UniData.
                            value = new UniData(this);
                            break;
                    }
                }
            }
        }
    }

    [Serializable]
    public class Context : Att
    {
        /// <summary>
        /// cmd is serialized; command is its string form, refreshed by AddOperation and
        /// MoveOperation.
        /// </summary>
        public CommandType cmd;
        
        [NonSerialized]
        [JsonIgnore]
        public string command;

        [NonSerialized]
        [JsonIgnore]
        public Method method;

        [NonSerialized]
        [JsonIgnore]
        public Context parent;

        /// <summary>
        /// Variables declared directly in this context, keyed by name; inner contexts reach outer
        /// ones through parent.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        public Dictionary<string, Property> vars;

        [NonSerialized]
        [JsonIgnore]
        public AttType attType;

        // Ops are collected in opList; the array `ops` is rebuilt from it after each change.
        [NonSerialized]
        [JsonIgnore]
        public List<Op> opList;

        /// <summary>
        /// Only this array is serialized, and opList is not.
        /// </summary>
        public Op[] ops;

        [NonSerialized]
        [JsonIgnore]
        public int opsLength;

        public Context()
        {
            // A Context is itself an attribute of type Context, which is how Op.AddAttribute nests
            // one inside an op.
            this.type = AttType.Context;
        }
        /// <summary>
        /// index -1 appends; any other value inserts at that position and must lie within 0..Count,
        /// as List.Insert requires. ops is replaced on every call, so a reference to an older array
        /// keeps the old sequence.
        /// </summary>
        public Op AddOperation(Operand operand, int index = -1)
        {
            this.command = cmd.ToString();
            if (opList == null)
            {
                opList = new List<Op>();
            }

            Op op = new Op { context = this, op = operand };
            op.operation = operand.ToString();

            if (index == -1)
            {
                opList.Add(op);
            } else
            {
                opList.Insert(index, op);
            }

            ops = opList.ToArray();
            return op;
        }

        /// <summary>
        /// Detaches the op from its current context and rebuilds that context's array, then appends
        /// the op here and re-points op.context. The current context must have a non-null opList,
        /// and moving within the same context sends the op to the end.
        /// </summary>
        public void MoveOperation(Op operation)
        {
            operation.context.opList.Remove(operation);
            operation.context.ops = operation.context.opList.ToArray();

            this.command = cmd.ToString();
            if (opList == null)
            {
                opList = new List<Op>();
            }

            operation.context = this;

            opList.Add(operation);
            ops = opList.ToArray();
        }

        /// <summary>
        /// Copies this context's state into the argument, sharing the same opList and vars objects.
        /// Later list edits through either context show in both, while each ops array stays a
        /// separate snapshot.
        /// </summary>
        public void SetParent(Context parent)
        {
            parent.opList = this.opList;
            parent.ops = this.ops;
            parent.attType = this.attType;
            parent.cmd = this.cmd;
            parent.command = this.command;
            parent.addr = this.addr;
            parent.assembly = this.assembly;
            parent.type = this.type;
            parent.vars = this.vars;
        }
        public Op GetLastOp()
        {
            if (opList != null && opList.Count > 0)
            {
                int count = opList.Count;
                return opList[count - 1];
            }
            return null;
        }
        /// <summary>
        /// Also rebuilds ops; does nothing on an empty or missing list.
        /// </summary>
        public void RemoveLastOp()
        {
            if (opList != null && opList.Count > 0)
            {
                opList.RemoveAt(opList.Count - 1);
                ops = opList.ToArray();
            }
        }
        /// <summary>
        /// Dictionary.Add throws on a name already declared in this context. The same name in a
        /// nested context is allowed and shadows the outer one in GetProperty.
        /// </summary>
        public Property AddVariable(string type, string name, int index)
        {
            if (this.vars == null)
            {
                this.vars = new Dictionary<string, Property>();
            }
            Property property = new Property { name = name, type = type, index = index };

            this.vars.Add(name, property);
            return property;
        }

        /// <summary>
        /// Resolution order is this context's vars, then properties among method.subs, then the
        /// parent chain. Only the outermost context, whose parent is null, falls back to
        /// class-level properties through Method.GetProperty, and only when searchAssembly is true.
        /// method must be set at every level.
        /// </summary>
        public Property GetProperty(string name, bool searchAssembly)
        {
            if (vars != null && vars.ContainsKey(name))
            {
                return vars[name];
            }

            if (method.subs != null)
            {
                Assembly subsProp = method.subs.Find((obj) => obj.kind == AssemblyKind.Property && obj.name == name);
                if (subsProp != null)
                {
                    return (Property)subsProp;
                }
            }

            if (parent != null)
            {
                Property parentProp = parent.GetProperty(name, searchAssembly);
                if (parentProp != null)
                {
                    return parentProp;
                }
            } else if (searchAssembly)
            {
                Property prop = method.GetProperty(name);
                if (prop != null)
                    return prop;
            }

            return null;
        }

        /// <summary>
        /// Sets method on this context and, recursively, on every Context-typed attribute in ops.
        /// It walks the serialized ops array, not opList.
        /// </summary>
        public void SetMethodSubContext(Method method)
        {
            this.method = method;
            if (this.ops != null)
            {
                for (int i = 0; i < this.ops.Length; ++i)
                {
                    Op o = this.ops[i];
                    if (o.atts != null)
                    {
                        o.atts.ForEach((Att att) =>
                        {
                            // The type check guards the cast, so each attribute's type must agree
                            // with its class.
                            if (att.type == AttType.Context)
                            {
                                ((Context)att).SetMethodSubContext(method);
                            }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Class.MatchesParameterTypes skips Null-typed arguments, so they fit any parameter.
    /// </summary>
    [Serializable]
    public class Null : Att
    {
        public Null()
        {
            this.type = AttType.Null;
        }
    }
    [Serializable]
    public class Prop : Att
    {
        public Prop()
        {
            this.type = AttType.Property;
        }
    }
    [Serializable]
    public class Evnt : Att
    {
        public Evnt()
        {
            this.type = AttType.Event;
        }
    }
    [Serializable]
    public class Cls : Att
    {
        public Cls()
        {
            this.type = AttType.Class;
        }
    }
    [Serializable]
    public class Lib : Att
    {
        public Lib()
        {
            this.type = AttType.Library;
        }
    }
    [Serializable]
    public class Mthd : Att
    {
        public Mthd()
        {
            this.type = AttType.Method;
        }
    }
    [Serializable]
    public class Enm : Att
    {
        public Enm()
        {
            this.type = AttType.Enum;
        }
    }
    [Serializable]
    public class Int : Att
    {
        public Int()
        {
            this.type = AttType.Int;
        }
    }
    [Serializable]
    public class Float : Att
    {
        public Float()
        {
            this.type = AttType.Float;
        }
    }
    [Serializable]
    public class String : Att
    {
        public String()
        {
            this.type = AttType.String;
        }
    }
    [Serializable]
    public class Bool : Att
    {
        public Bool()
        {
            this.type = AttType.Bool;
        }
    }
    
    /// <summary>
    /// Keeps its elements in its own atts list, separate from Op.atts.
    /// </summary>
    [Serializable]
    public class AttArray : Att
    {
        public List<Att> atts;
        public AttArray()
        {
            this.type = AttType.Array;
        }

        public void AddArrayAttribute(Att att)
        {
            if (atts == null)
            {
                atts = new List<Att>();
            }

            atts.Add(att);
        }
    }
    /// <summary>
    /// Restored from a three-number JSON array in Att.OnDeserializedMethod.
    /// </summary>
    [Serializable]
    public class Vec3  : Att
    {
        public Vec3()
        {
            this.type = AttType.Vector3;
        }
    }
    /// <summary>
    /// Restored from a four-number array passed to the Quaternion constructor in x, y, z, w order.
    /// </summary>
    [Serializable]
    public class Qua : Att
    {
        public Qua()
        {
            this.type = AttType.Quaternion;
        }
    }
    /// <summary>
    /// Restored from a four-number array passed to the Color constructor in r, g, b, a order.
    /// </summary>
    [Serializable]
    public class Col : Att
    {
        public Col()
        {
            this.type = AttType.Color;
        }
    }
    /// <summary>
    /// Restored element by element from a JSON array, or from non-array text as a UniList.
    /// </summary>
    [Serializable]
    public class Lst : Att
    {
        public Lst()
        {
            this.type = AttType.List;
        }
    }
    /// <summary>
    /// Restored by parsing val's text as a UniDictionary.
    /// </summary>
    [Serializable]
    public class Dict : Att
    {
        public Dict()
        {
            this.type = AttType.Dictionary;
        }
    }
    /// <summary>
    /// Registry of a project's assemblies and libraries, with a name cache used by FindAssembly.
    /// </summary>
    [System.Serializable]
    public class ProjectAssembly
    {
        public List<Assembly> libraries = new List<Assembly>();
        public List<Assembly> assemblies = new List<Assembly>();
        public List<Assembly> subs = new List<Assembly>();
        
        /// <summary>
        /// Holds hits only. Entries stay until Clear or ClearAssemblyCache runs, and until then a
        /// cached assembly keeps being returned for its name.
        /// </summary>
        private Dictionary<string, Assembly> assemblyCache = new Dictionary<string, Assembly>();

        /// <summary>
        /// MemberwiseClone copies references, so the copy shares the three lists and the cache with
        /// the original, and adding through either changes both.
        /// </summary>
        public ProjectAssembly ShallowCopy()
        {
            return (ProjectAssembly)this.MemberwiseClone();
        }

        /// <summary>
        /// Registers the primitive types in this fixed order and marks each as framework. Because
        /// AddAssembly derives each Addr from list position, on an empty project null gets position
        /// 0, object 1, and so on up to the instance type at 12.
        /// </summary>
        public void AddPrimitiveAssembly()
        {
            this.AddAssembly(new AssNull()).isFramework = true;
            this.AddAssembly(new AssObject()).isFramework = true;
            this.AddAssembly(new AssVoid()).isFramework = true;
            this.AddAssembly(new AssInt()).isFramework = true;
            this.AddAssembly(new AssFloat()).isFramework = true;
            this.AddAssembly(new AssString()).isFramework = true;
            this.AddAssembly(new AssBool()).isFramework = true;
            this.AddAssembly(new AssVector3()).isFramework = true;
            this.AddAssembly(new AssQuaternion()).isFramework = true;
            this.AddAssembly(new AssColor()).isFramework = true;
            this.AddAssembly(new AssList()).isFramework = true;
            this.AddAssembly(new AssDictionary()).isFramework = true;
            this.AddAssembly(new AssInstance()).isFramework = true;
        }

        public Assembly AddAssembly(Assembly assembly)
        {
            Script scr = null;
            Class @class = assembly as Class;

            if (@class != null)
                scr = @class.script;

            // The position passed is assemblies.Count before the add, which is the index the
            // assembly takes. A script is taken only from Class instances, and assemblyCache is
            // left untouched.
            assembly.addr = new Addr(false, this.assemblies.Count, 0, scr, 0, 0, assembly.kind);

            this.assemblies.Add(assembly);
            return assembly;
        }

        public void AddLibrary(Assembly assembly)
        {
            // Libraries are appended without an Addr.
            this.libraries.Add(assembly);
        }

        public void Clear() 
        {
            this.libraries.Clear();
            this.assemblies.Clear();
            this.subs.Clear();
            // Clearing the cache along with the lists keeps FindAssembly from returning removed
            // entries.
            this.assemblyCache.Clear();
        }

        public void ClearAssemblyCache()
        {
            this.assemblyCache.Clear();
        }

        /// <summary>
        /// Keys are short names. Assemblies are searched before libraries, so an assembly shadows a
        /// library with the same name. Each candidate must have a non-null fullname, and the length
        /// test plus prefix and suffix select names of the form Global.&lt;name&gt;. Example: for
        /// "int" the length must be 6 + 1 + 3 = 10, and AssInt's "Global.int" matches.
        /// </summary>
        public Assembly FindAssembly(string name)
        {
            // Check cache first
            Assembly cached = null;
            if (assemblyCache.TryGetValue(name, out cached))
            {
                return cached;
            }

            // Look in assemblies
            cached = this.assemblies?.Find((obj) => obj.fullname.Length == "Global".Length + 1 + name.Length &&
                obj.fullname.StartsWith("Global") && obj.fullname.EndsWith(name));

            if (cached != null)
            {
                assemblyCache[name] = cached;
                return cached;
            }

            // Look in libraries
            cached = this.libraries?.Find(obj => obj.fullname.Length == "Global".Length + 1 + name.Length && 
                obj.fullname.StartsWith("Global") && obj.fullname.EndsWith(name));

            if (cached != null)
            {
                assemblyCache[name] = cached;
                return cached;
            }

            return null;
        }
        public Assembly FindLibrary(string name)
        {
            // Exact match on "Global." + name, in libraries only, with no caching.
            Assembly library = this.libraries.Find((obj) => obj.fullname == "Global." + name);

            if (library != null)
            {
                return library;
            }
            return null;
        }
    }
}

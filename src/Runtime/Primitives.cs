/*
 * Built-in primitive types as assembly nodes. Each constructor sets kind Primitive, a short name,
 * fullname "Global." plus that name, and itself as returnAssembly, so a primitive is its own
 * result type. ProjectAssembly.AddPrimitiveAssembly registers them all. After that,
 * FindAssembly("int") reaches AssInt through "Global.int", and Class.MatchesParameterTypes
 * compares argument types against these fullnames.
 */
using System;

namespace Mivalix.Runtime
{
    [Serializable]
    public class AssNull : Assembly
    {
        public AssNull()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "null";
            this.fullname = "Global." + this.name;
            // Self-reference, so returnAssembly.fullname on a parameter of this type reads
            // "Global.null".
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssVoid : Assembly
    {
        public AssVoid()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "void";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssInt : Assembly
    {
        public AssInt()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "int";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssFloat : Assembly
    {
        public AssFloat()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "float";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssString : Assembly
    {
        public AssString()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "string";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssBool : Assembly
    {
        public AssBool()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "bool";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssVector3 : Assembly
    {
        public AssVector3()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "vector3";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssQuaternion : Assembly
    {
        public AssQuaternion()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "quaternion";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssColor : Assembly
    {
        public AssColor()
        {
            this.kind = AssemblyKind.Primitive;
            // Named "rgba", so name lookups must use "rgba" and the fullname is "Global.rgba".
            this.name = "rgba";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssList : Assembly
    {
        public AssList()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "list";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssDictionary : Assembly
    {
        public AssDictionary()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "dictionary";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssInstance : Assembly
    {
        public AssInstance()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "uniscript";
            this.fullname = "Global." + this.name;
            // baseAssembly equals this type's own fullname, the same value the Class constructor
            // gives every class.
            this.baseAssembly = "Global.uniscript";
            this.returnAssembly = this;
        }
    }
    
    [Serializable]
    public class AssObject : Assembly
    {
        public AssObject()
        {
            this.kind = AssemblyKind.Primitive;
            this.name = "object";
            this.fullname = "Global." + this.name;
            this.returnAssembly = this;
        }
    }
}

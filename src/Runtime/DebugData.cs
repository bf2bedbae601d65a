/*
 * Serializable enumerations used at runtime for assembly kinds, the command types a statement can
 * have, and the value types an attribute can hold. There is also an EventInfo struct that pairs an
 * AssemblyInstance and a Method with a network flag.
 */
using System;
using System.Collections.Generic;
using Mivalix.Runtime;
using UnityEngine;

namespace Mivalix.Runtime
{
    /// <summary>
    /// This enum shares its name with Mivalix.Assemblies.AssemblyKind but has a different member
    /// order. Values must not be cast between the two.
    /// </summary>
    [Serializable]
    public enum AssemblyKind
    {
        None,
        Using,
        Namespace,
        Class,
        Method,
        Event,
        Property,
        Enum,
        Primitive,
        Library,
        EnumItem
    }

    [Serializable]
    public enum CommandType
    {
        /// <summary>
        /// None is the first member and so the zero value, which means an unassigned CommandType
        /// reads as None; the same holds for AttType.
        /// </summary>
        None,
        If,
        For,
        Switch,
        Do,
        Set,
        While,
        Definition,
        Eval,
        MethodCall,
        Calculation,
        Else,
        ElseIf,
        Parameter,
        Return,
        Break
    }

    [Serializable]
    public enum AttType
    {
        None,
        Int,
        Float,
        String,
        Bool,
        Class,
        Property,
        Method,
        Enum,
        Event,
        Context,
        Library,
        Instance,
        Vector3,
        Quaternion,
        Null,
        Object,
        List,
        Dictionary,
        EnumItem,
        Asset,
        UniObject,
        Color,
        Array
    }

    public struct EventInfo
    {
        public AssemblyInstance assemblyInstance;
        public Method method;
        public bool isNetwork;
    }
}

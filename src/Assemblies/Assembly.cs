/*
 * Enumerations that classify an assembly entry by its kind, its protection level, and whether it
 * belongs to an instance or is static.
 */
using System;

namespace Mivalix.Assemblies
{
    public enum AssemblyKind
    {
        Root,
        Class,
        Property,
        Function,
        Event,
        Enum,
        EnumItem,
        Library
    }

    public enum AssemblyProtection
    {
        Local,
        Private,
        Public,
        Protected
    }

    public enum AssemblyInstancing
    {
        Instance,
        Static
    }
}

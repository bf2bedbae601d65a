/*
 * Maps a position in the StaticAssemblies name list to the public methods of an interface in the
 * Mivalix.Runtime.Libs namespace, found by reflection. When the name does not resolve,
 * GetClassMethods logs to standard error and returns an empty array instead of throwing.
 */
using System;
using System.Reflection;

namespace Mivalix.Runtime
{
    public static class Libraries
    {
        public const string libraryDomain = "Mivalix.Runtime.Libs";

        public static MethodInfo[] GetClassMethods(int index)
        {
            // Looks up the interface named "I" plus the entry, e.g. index 1 gives
            // "Mivalix.Runtime.Libs.IAssert"; an index outside the list throws
            // IndexOutOfRangeException.
            var typeName = libraryDomain + ".I" + StaticAssemblies[index];
            // A name without an assembly qualifier is searched only in the calling assembly and
            // the core library, so an interface defined elsewhere yields null here.
            var interfaceType = Type.GetType(typeName);
            if (interfaceType == null)
            {
                Console.Error.WriteLine("[Libraries] Type.GetType returned null for: " + typeName + " \u2014 interface missing from " + libraryDomain + "?");
                return Array.Empty<MethodInfo>();
            }
            return interfaceType.GetMethods();
        }

        /// <summary>
        /// The position of each entry is the index GetClassMethods receives, so inserting or
        /// reordering entries shifts every later index.
        /// </summary>
        public static string[] StaticAssemblies = new string[] 
        { "AIUtil", "Assert", "AudioUtil", "BotUtil", "CameraUtil", "CharacterUtil", "ColliderUtil", "ColorUtil",
          "DamageableUtil", "Debug", "DictionaryUtil", "EnvironmentUtil", "FollowerUtil", "GameUtil", "InputUtil",
         "LightUtil", "ListUtil", "MarketUtil", "Math", "NetworkUtil", "ParticleUtil", "PhysicsUtil", "PlayerUtil",
         "PoolUtil", "QuaternionUtil", "RenderUtil", "SceneUtil", "SerializationUtil", "StorageUtil", "StringUtil",
         "TaskUtil", "Time", "TypeUtil", "UIUtil", "UniObjectUtil", "Utility", "VectorUtil" };
    }
}

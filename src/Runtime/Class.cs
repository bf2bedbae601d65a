/*
 * Describes a script class as an assembly node that owns lists of properties, methods and events,
 * and resolves members by name with lookups that remember each hit. FindMethod builds a
 * MethodCacheKey from the name and argument types and checks methodCache first. On a miss it tries
 * an exact type match, then a method with matching arity, then any method with that name, using
 * MatchesParameterTypes for the type test. FindProperty and FindEvent scan their list for the
 * first match and cache the hit under its name. The member lists are excluded from both
 * serializers, and a name that was not found is never stored.
 */
using System;
using System.Collections.Generic;
using Mivalix.RuntimeData;
using Newtonsoft.Json;

namespace Mivalix.Runtime
{
    [Serializable]
    public class Class : Assembly
    {
        [NonSerialized]
        [JsonIgnore]
        public Script script;

        [NonSerialized]
        [JsonIgnore]
        public List<Property> properties;

        [NonSerialized]
        [JsonIgnore]
        public List<Method> methods;

        [NonSerialized]
        [JsonIgnore]
        public List<Event> events;

        public int cache;

        // Cache dictionaries for fast lookup
        private Dictionary<MethodCacheKey, Method> methodCache = new Dictionary<MethodCacheKey, Method>();
        /// <summary>
        /// Keyed by exact name, using the default ordinal, case-sensitive string comparison;
        /// entries stay for the object's lifetime.
        /// </summary>
        private Dictionary<string, Event> eventCache = new Dictionary<string, Event>();
        private Dictionary<string, Property> propertyCache = new Dictionary<string, Property>();

        // Allocation-free cache key for FindMethod lookups. Encodes method name and the
        // first ParamCap parameter attribute types. Methods with more parameters are
        // looked up without the cache.
        private struct MethodCacheKey : IEquatable<MethodCacheKey>
        {
            /// <summary>
            /// Six matches the fixed fields t0..t5. Raising it would also need more fields in
            /// Equals, GetHashCode and TryBuild.
            /// </summary>
            public const int ParamCap = 6;
            public string name;
            /// <summary>
            /// Holds 0 to 6 for real calls, and 255 for a lookup made with no argument array.
            /// </summary>
            public byte paramCount;
            public AttType t0, t1, t2, t3, t4, t5;

            public bool Equals(MethodCacheKey other)
            {
                // The cheap value comparisons run first, so the string compare only happens once
                // counts and types already agree.
                if (paramCount != other.paramCount) return false;
                if (t0 != other.t0 || t1 != other.t1 || t2 != other.t2) return false;
                if (t3 != other.t3 || t4 != other.t4 || t5 != other.t5) return false;
                return name == other.name;
            }

            public override bool Equals(object obj)
            {
                return obj is MethodCacheKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = (name != null ? name.GetHashCode() : 0);
                    // Multiplication binds tighter than ^, so each step is (hash * 31) ^ field,
                    // and unchecked lets the product wrap. Unused slots stay at the default
                    // AttType, so they add the same bits to every key with that count.
                    hash = hash * 31 ^ paramCount;
                    hash = hash * 31 ^ (int)t0;
                    hash = hash * 31 ^ (int)t1;
                    hash = hash * 31 ^ (int)t2;
                    hash = hash * 31 ^ (int)t3;
                    hash = hash * 31 ^ (int)t4;
                    hash = hash * 31 ^ (int)t5;
                    return hash;
                }
            }

            public static bool TryBuild(string name, UniData[] parameters, out MethodCacheKey key)
            {
                key = default;
                key.name = name;

                // FindMethod(name) and FindMethod(name, new UniData[0]) resolve differently
                // below, so null takes a count no real call has and the two never share an entry.
                if (parameters == null || parameters.Length == 0)
                {
                    key.paramCount = parameters == null ? byte.MaxValue : (byte)0;
                    return true;
                }

                // Seven or more arguments return false. FindMethod then neither reads nor writes
                // the cache, but still resolves the call normally.
                int n = parameters.Length;
                if (n > ParamCap)
                    return false;

                // Example: two arguments typed Int and String give paramCount 2, t0 Int, t1
                // String, and t2..t5 left at default.
                key.paramCount = (byte)n;
                if (n > 0) key.t0 = parameters[0].type;
                if (n > 1) key.t1 = parameters[1].type;
                if (n > 2) key.t2 = parameters[2].type;
                if (n > 3) key.t3 = parameters[3].type;
                if (n > 4) key.t4 = parameters[4].type;
                if (n > 5) key.t5 = parameters[5].type;
                return true;
            }
        }
        
        public Class()
        {
            // baseAssembly gets the same string that AssInstance uses as its own fullname.
            this.kind = AssemblyKind.Class;
            this.baseAssembly = "Global.uniscript";
        }

        /// <summary>
        /// Find a method by name and parameter types for overload resolution
        /// </summary>
        public Method FindMethod(string name, UniData[] parameters = null)
        {
            // Try cache first
            bool hasKey = MethodCacheKey.TryBuild(name, parameters, out var cacheKey);
            // hasKey is false only for calls with more than six arguments.
            if (hasKey && methodCache.TryGetValue(cacheKey, out var cachedMethod))
            {
                return cachedMethod;
            }

            Method result = null;

            // If no parameters, find any method with matching name
            if (parameters == null)
            {
                // With a null argument array, the first method of that name in list order wins,
                // whatever its arity.
                for (int i = 0; methods != null && i < methods.Count; i++)
                {
                    if (methods[i].name == name)
                    {
                        result = methods[i];
                        break;
                    }
                }
            }
            else
            {
                // Look for method with exact parameter match
                int paramCount = parameters.Length;
                Method firstMatchingMethod = null;
                
                for (int i = 0; methods != null && i < methods.Count; i++)
                {
                    var m = methods[i];
                    if (m.name != name) continue;
                    // A method whose subs is null counts as zero parameters, and its subs count
                    // must equal the argument count.
                    if ((m.subs?.Count ?? 0) != paramCount) continue;

                    // Save the first method with matching count as fallback
                    if (firstMatchingMethod == null)
                    {
                        firstMatchingMethod = m;
                    }

                    // Example: with f(a) and f(b) in that order and one argument that fits only
                    // f(b), firstMatchingMethod becomes f(a) and the loop goes on until f(b)
                    // passes.
                    if (MatchesParameterTypes(m, parameters))
                    {
                        result = m;
                        break;
                    }
                }

                // If no exact match found, use first method with matching parameter count
                if (result == null)
                {
                    // Same arity but no type match: the earliest method with that arity is used.
                    result = firstMatchingMethod;
                }
            }
            
            // Fallback: linear search by name only
            if (result == null && methods != null)
            {
                // Reached when no method had the right arity, so a call with the wrong argument
                // count still resolves to any method with that name.
                for (int i = 0; i < methods.Count; i++)
                {
                    if (methods[i].name == name)
                    {
                        result = methods[i];
                        break;
                    }
                }
            }
            
            // Cache result for future lookups
            if (hasKey && result != null)
            {
                // Only hits are stored, whichever fallback produced them, so a later call with the
                // same name and types skips the search.
                methodCache[cacheKey] = result;
            }
            
            return result;
        }

        /// <summary>
        /// Relies on FindMethod having matched the subs count to parameters.Length, so subs[i] is
        /// in range. A null subs accepts only an empty argument list.
        /// </summary>
        private bool MatchesParameterTypes(Method method, UniData[] parameters)
        {
            if (method.subs == null)
                return parameters.Length == 0;

            for (int i = 0; i < parameters.Length; i++)
            {
                AttType actualType = parameters[i].type;
                
                // Null-typed arguments fit any parameter.
                if (actualType == AttType.Null)
                    continue;
                
                string actualTypeName = TypeComputation.GetAssemblyNameFromAttType(actualType);
                // An argument whose helper name is null or empty is also accepted without
                // comparison.
                if (!string.IsNullOrEmpty(actualTypeName))
                {
                    string expectedTypeName = method.subs[i]?.returnAssembly?.fullname;
                    // Example: if the helper yields "int" and the i-th sub returns AssFloat,
                    // "Global.int" is compared with "Global.float" and fails. A sub with no return
                    // assembly accepts anything.
                    if (expectedTypeName != null && "Global." + actualTypeName != expectedTypeName)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Find a property by name (with cache)
        /// </summary>
        public Property FindProperty(string name)
        {
            // name must not be null, since Dictionary lookups reject null keys.
            if (propertyCache.TryGetValue(name, out var cached))
                return cached;

            Property result = null;
            if (properties != null)
            {
                for (int i = 0; i < properties.Count; i++)
                {
                    if (properties[i].name == name)
                    {
                        result = properties[i];
                        break;
                    }
                }
            }

            // Misses are not cached, so a property appended to the list later is found on the next
            // call.
            if (result != null)
                propertyCache[name] = result;

            return result;
        }

        /// <summary>
        /// Find an event by name (with cache)
        /// </summary>
        public Event FindEvent(string name)
        {
            if (eventCache.TryGetValue(name, out var cached))
                return cached;

            Event result = null;
            if (events != null)
            {
                for (int i = 0; i < events.Count; i++)
                {
                    if (events[i].name == name)
                    {
                        result = events[i];
                        break;
                    }
                }
            }

            // As with properties, only a found event is remembered.
            if (result != null)
                eventCache[name] = result;

            return result;
        }
        
    }
}

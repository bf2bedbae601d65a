/*
 * Holds one dynamically typed value for a scripting runtime as a tagged struct: the type field
 * picks which member is live. The live member is one of: i and f for numbers, b, s, the float
 * slots f0–f3 behind v3, q and l, a for instances, list or dict for collections, and o for assets
 * and any other object. Values enter through the typed constructors, NewFromObject or the V
 * setter, which converts JSON-shaped input according to the type already set. They leave through V
 * (JSON-friendly, vectors as float arrays), BoxedValue (Unity structs) or ToString. Equality,
 * hashing and the operators work across kinds: Int and Float mix freely, Null spreads through
 * arithmetic, and unsupported pairs give back the left operand.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;

using Mivalix.Runtime;
using Mivalix.SceneEditor;

namespace Mivalix.RuntimeData
{
    [Serializable]
    public struct UniData : IEquatable<UniData>
    {
        /// <summary>
        /// Tag that every reader switches on; it must be set before V is assigned, because the V
        /// setter decides how to convert its input from this value.
        /// </summary>
        public AttType type;

        // Object refs
        [NonSerialized]
        public PropertyData propData;
        [NonSerialized]
        public object o;
        [NonSerialized]
        public AssemblyInstance a;
        [NonSerialized]
        public AssemblyInstance c;
        [NonSerialized]
        public UniDictionary dict;
        [NonSerialized]
        public UniList list;

        // Primitive fields
        [NonSerialized]
        public int i;
        /// <summary>
        /// Int values keep f equal to i as well, because several operators read the f of an Int
        /// operand when mixing it with a Vector3, for example 2 * (1,0,0) reads f = 2.
        /// </summary>
        [NonSerialized]
        public float f;
        [NonSerialized]
        public bool b;
        [NonSerialized]
        public string s;

        /// <summary>
        /// Shared storage behind v3, q and l; only the slots that the current type uses are
        /// meaningful, and writing one of these properties overwrites the slots the others read.
        /// </summary>
        [NonSerialized]
        private float f0, f1, f2, f3;

        /// <summary>
        /// Uses only f0–f2, so writing a Vector3 leaves f3 holding whatever an earlier Quaternion
        /// or Color put there.
        /// </summary>
        [JsonIgnore]
        public Vector3 v3
        {
            get => new Vector3(f0, f1, f2);
            set {
                f0 = value.x;
                f1 = value.y;
                f2 = value.z;
            }
        }

        [JsonIgnore]
        public Quaternion q
        {
            get => new Quaternion(f0, f1, f2, f3);
            set {
                f0 = value.x;
                f1 = value.y;
                f2 = value.z;
                f3 = value.w;
            }
        }

        /// <summary>
        /// Reads the same four slots as q, so r, g, b and a map onto x, y, z and w.
        /// </summary>
        [JsonIgnore]
        public Color l
        {
            get => new Color(f0, f1, f2, f3);
            set {
                f0 = value.r;
                f1 = value.g;
                f2 = value.b;
                f3 = value.a;
            }
        }

        /// <summary>
        /// Every field is at its default, so nothing is set beyond what default(UniData) holds.
        /// </summary>
        [JsonIgnore]
        public static UniData New => default;

        [JsonIgnore]
        public static UniData Null => new UniData() { IsNull = true };

        /// <summary>
        /// Only the four reference kinds count as non-primitive; anything else, including Asset,
        /// None and Null, passes this test.
        /// </summary>
        [JsonIgnore]
        public readonly bool IsPrimitive =>
            type != AttType.Instance && type != AttType.Dictionary && type != AttType.List && type != AttType.Object;

        /// <summary>
        /// Cached boxes let V and BoxedValue return Bool values without allocating a new box on
        /// each read.
        /// </summary>
        private static readonly object s_BoxedTrue = true;
        private static readonly object s_BoxedFalse = false;

        #region Constructors

        /// <summary>
        /// Builds a value from an Att by switching on att.type and casting att.val to the matching
        /// CLR type; a kind that is not listed keeps only its type. A cast fails with an exception
        /// when att.val has a different runtime type.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(Att att)
        {
            this = default;

            type = att.type;
            switch (att.type)
            {
                // The value goes through float and is then truncated, so an att.val of 2.9 gives i
                // = 2 and f = 2, and a string such as "5" is parsed by Convert.
                case AttType.Int:        
                    i = (int)Convert.ToSingle(att.val);
                    f = i;
                    break;
                case AttType.Float:
                    f = Convert.ToSingle(att.val);
                    break;
                // This is an unboxing cast, so att.val must be a boxed bool; a string like "true"
                // throws.
                case AttType.Bool:
                    b = (bool)att.val;
                    break;
                case AttType.String:
                    s = (string)att.val;
                    break;
                case AttType.Vector3:
                    v3 = (Vector3)att.val;
                    break;
                case AttType.Quaternion:
                    q = (Quaternion)att.val;
                    break;
                case AttType.Color:
                    l = (Color)att.val;
                    break;
                case AttType.Instance:
                    a = (AssemblyInstance)att.val;
                    break;
                case AttType.Asset:
                    o = (UniAsset)att.val;
                    break;
                case AttType.List:
                    list = (UniList)att.val;
                    break;
                case AttType.Dictionary:
                    dict = (UniDictionary)att.val;
                    break;
            }
        }

        /// <summary>
        /// Sets only the kind. All payload fields stay default, which gives a Null or None result
        /// in the operators.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(AttType attType)
        {
            this = default;

            type = attType;
        }

        /// <summary>
        /// Stores the number in both i and f so that code reading f for a number works for Int as
        /// well.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(int v)
        {
            this = default;

            type = AttType.Int;
            i = v;
            f = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(float v)
        {
            this = default;

            type = AttType.Float;
            f = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(bool v)
        {
            this = default;

            type = AttType.Bool;
            b = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(string v)
        {
            this = default;

            type = AttType.String;
            s = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(Vector3 v)
        {
            this = default;

            type = AttType.Vector3;
            v3 = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(Quaternion v)
        {
            this = default;

            type = AttType.Quaternion;
            q = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(Color v)
        {
            this = default;

            type = AttType.Color;
            l = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(AssemblyInstance v)
        {
            this = default;

            type = AttType.Instance;
            a = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(UniAsset v)
        {
            this = default;

            type = AttType.Asset;
            o = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(UniList v)
        {
            this = default;

            type = AttType.List;
            list = v;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(UniDictionary v)
        {
            this = default;

            type = AttType.Dictionary;
            dict = v;
        }

        /// <summary>
        /// Copies the whole struct, so the copy and v share the same list, dictionary, instance and
        /// object references.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UniData(UniData v)
        {
            this = v;
        }

        #endregion

        /// <summary>
        /// Value as it appears in JSON: vectors, quaternions and colours become new float arrays,
        /// and an Instance without an a falls back to its string s.
        /// </summary>
        public object V
        {
            get {
                // Each Vector3, Quaternion or Color read allocates a new array; BoxedValue returns
                // the Unity struct instead.
                return type switch
                {
                    AttType.Float       => f,
                    AttType.Int         => i,
                    AttType.Bool        => b ? s_BoxedTrue : s_BoxedFalse,
                    AttType.String      => s,
                    AttType.Instance    => a != null ? a : s,
                    AttType.Vector3     => new float[] { f0, f1, f2 },
                    AttType.Quaternion  => new float[] { f0, f1, f2, f3 },
                    AttType.Color       => new float[] { f0, f1, f2, f3 },
                    AttType.List        => list,
                    AttType.Dictionary  => dict,
                    _ => o,
                };
            }
            // Converts the incoming value according to the current type. A None or unlisted type
            // drops the value, so type must already be set before this setter runs.
            set {
                switch (type)
                {
                    case AttType.None:
                    default:
                        break;
                    // Clears only o; all other fields keep their contents.
                    case AttType.Null:
                        o = null;
                        break;
                    // Takes float and int directly. Anything else goes through Convert.ToSingle,
                    // so a boxed double or long such as 1.5 or 3 converts, and a null becomes 0.
                    case AttType.Float:
                        if (value is float @float)
                        {
                            f = @float;
                        }
                        else if(value is int fint)
                        {
                            f = fint;
                        }
                        else
                        {
                            f = Convert.ToSingle(value);
                        }
                        break;
                    // Non-integers are truncated toward zero, so 2.9 stores i = 2 and f = 2, and
                    // −2.9 stores −2; f is set from i so the two stay equal.
                    case AttType.Int:
                        if (value is int v_int)
                        {
                            i = v_int;
                            f = v_int;
                        }
                        else if (value is float v_float)
                        {
                            i = (int)v_float;
                            f = i;
                        }
                        else
                        {
                            i = (int)Convert.ToSingle(value);
                            f = i;
                        }
                        break;
                    // Unboxing cast, so any value other than a boxed bool throws.
                    case AttType.Bool:
                        b = (bool)value;
                        break;
                    case AttType.String:
                        s = (string)value;
                        break;
                    // Only a string is kept, in s; any other value is ignored, and a is never
                    // changed here.
                    case AttType.Instance:
                        {
                            if (value is string value_s)
                            {
                                s = value_s;
                            }
                            break;
                        }
                    // A non-null value must be a JObject, or the cast throws; it is round-tripped
                    // through its JSON text into a new UniAsset, and a null value leaves o
                    // unchanged.
                    case AttType.Asset:
                        {
                            if (value != null)
                            {
                                var @new = JsonConvert.DeserializeObject<UniAsset>(((JObject)value).ToString());

                                // An empty item string is normalised to null, so "" and a missing
                                // item end up the same.
                                if (@new != null && string.IsNullOrEmpty(@new.item))
                                {
                                    @new.item = null;
                                }

                                o = @new;
                            }

                            break;
                        }
                    // Accepts a Vector3 or a float array with at least three entries; any other
                    // value throws at the cast or at the index.
                    case AttType.Vector3:
                        {
                            if (value is Vector3 v)
                            {
                                f0 = v.x;
                                f1 = v.y;
                                f2 = v.z;
                            }
                            else
                            {
                                var array = (float[])value;
                                f0 = array[0];
                                f1 = array[1];
                                f2 = array[2];
                            }
                            break;
                        }
                    // Needs four entries when given an array, in x, y, z, w order; the Color case
                    // below uses r, g, b, a in the same way.
                    case AttType.Quaternion:
                        {
                            if (value is Quaternion q)
                            {
                                f0 = q.x;
                                f1 = q.y;
                                f2 = q.z;
                                f3 = q.w;
                            }
                            else
                            {
                                var array = (float[])value;
                                f0 = array[0];
                                f1 = array[1];
                                f2 = array[2];
                                f3 = array[3];
                            }
                            break;
                        }
                    case AttType.Color:
                        {
                            if (value is Color c)
                            {
                                f0 = c.r;
                                f1 = c.g;
                                f2 = c.b;
                                f3 = c.a;
                            }
                            else
                            {
                                var array = (float[])value;
                                f0 = array[0];
                                f1 = array[1];
                                f2 = array[2];
                                f3 = array[3];
                            }
                            break;
                        }
                    // A UniList is stored as is, sharing the reference; anything else is turned
                    // into text with ToString and parsed as JSON into a new list.
                    case AttType.List:
                        {
                            if (value is UniList u)
                            {
                                list = u;
                            }
                            else
                            {
                                list = JsonConvert.DeserializeObject<UniList>(value.ToString());
                            }
                            break;
                        }
                    case AttType.Dictionary:
                        {
                            if (value is UniDictionary u)
                            {
                                dict = u;
                            }
                            else
                            {
                                dict = JsonConvert.DeserializeObject<UniDictionary>(value.ToString());
                            }
                            break;
                        }
                    // These kinds carry no value through V, so assignments to them are ignored.
                    case AttType.Class:
                    case AttType.Property:
                    case AttType.Method:
                    case AttType.Enum:
                    case AttType.Event:
                    case AttType.Context:
                    case AttType.Library:
                    case AttType.Object:
                    case AttType.EnumItem:
                    case AttType.UniObject:
                        {
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Like V, but vectors, quaternions and colours come back as Unity structs rather than
        /// float arrays.
        /// </summary>
        [JsonIgnore]
        public readonly object BoxedValue
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                // The casts copy this, so the non-readonly v3, q and l getters run on a copy
                // instead of on the readonly instance.
                return type switch
                {
                    AttType.Float       => f,
                    AttType.Int         => i,
                    AttType.Bool        => b ? s_BoxedTrue : s_BoxedFalse,
                    AttType.String      => s,
                    AttType.Instance    => a != null ? a : s,
                    AttType.Vector3     => ((UniData)this).v3,
                    AttType.Quaternion  => ((UniData)this).q,
                    AttType.Color       => ((UniData)this).l,
                    AttType.List        => list,
                    AttType.Dictionary  => dict,
                    _ => o,
                };
            }
        }

        /// <summary>
        /// Numeric, Bool, vector, quaternion and colour kinds are never null. An Instance counts as
        /// null only when both a and s are null, and None and Null are always null.
        /// </summary>
        [JsonIgnore]
        public bool IsNull
        {
            readonly get {
                return type switch
                {
                    AttType.Instance     => a == null && s == null,
                    AttType.String       => s == null,
                    AttType.Int or AttType.Float or AttType.Bool or AttType.Vector3 or AttType.Quaternion or AttType.Color => false,
                    AttType.None or AttType.Null => true,
                    AttType.List         => list == null,
                    AttType.Dictionary   => dict == null,
                    _ => o == null,
                };
            }
            // Assignments have no effect; nullness is always derived from type and the references.
            set { }
        }

        /// <summary>
        /// Reads only o, so it returns default for kinds that keep their value in another field,
        /// and it throws an InvalidCastException when o holds a different type.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly T Get<T>()
        {
            return o != null ? (T)o : default;
        }

        /// <summary>
        /// Picks a kind from the runtime type of value. Any type not listed, such as a boxed double
        /// or long, AssemblyInstance or UniAsset, is wrapped as Object in o. A null gives Null.
        /// </summary>
        public static UniData NewFromObject(object value)
        {
            if (value == null)
            {
                return Null;
            }

            return value switch
            {
                int v1             => new UniData(v1),
                string v2          => new UniData(v2),
                bool v3            => new UniData(v3),
                float v4           => new UniData(v4),
                Vector3 v5         => new UniData(v5),
                Quaternion v6      => new UniData(v6),
                Color v7           => new UniData(v7),
                UniList v8         => new UniData(v8),
                UniDictionary v9   => new UniData(v9),
                null                => Null,
                _ => new UniData()
                {
                    type = AttType.Object,
                    o = value,
                },
            };
        }

        public override readonly int GetHashCode()
        {
            var h = new HashCode();
            // Values EqualsCore calls equal across types hash alike: every null-like value, and
            // an Int with the Float of the same number (2 and 2.0).
            if (IsNull || (type == AttType.Instance && a == null)) return h.ToHashCode();
            h.Add(type == AttType.Int ? (int)AttType.Float : (int)type);

            switch (type)
            {
                case AttType.Int:
                    h.Add((float)i);
                    break;
                case AttType.Float:
                    h.Add(f);
                    break;
                case AttType.Bool:
                    h.Add(b);
                    break;
                case AttType.String:
                    h.Add(s);
                    break;
                case AttType.Vector3:
                    h.Add(f0);
                    h.Add(f1);
                    h.Add(f2);
                    break;
                case AttType.Quaternion:
                case AttType.Color:
                    h.Add(f0);
                    h.Add(f1);
                    h.Add(f2);
                    h.Add(f3);
                    break;
                case AttType.Instance:
                    // Equality compares only a, so s is left out.
                    h.Add(a);
                    break;
                case AttType.List:
                    h.Add(list);
                    break;
                case AttType.Dictionary:
                    h.Add(dict);
                    break;
                default:
                    h.Add(o);
                    break;
            }

            return h.ToHashCode();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(UniData other)
        {
            return EqualsCore(this, other);
        }

        /// <summary>
        /// Only a boxed UniData can be equal; a raw number never is, so Equals(3) is false even for
        /// an Int holding 3.
        /// </summary>
        public override readonly bool Equals(object obj)
        {
            if (obj is UniData o)
            {
                return EqualsCore(this, o);
            }
            return false;
        }

        /// <summary>
        /// Shared equality rule for Equals and the == and != operators. Null-like kinds are handled
        /// first, then Int and Float cross-compare by value, then Assets by reference id, and last
        /// values of the same kind by their payload.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool EqualsCore(in UniData a, in UniData b)
        {
            var aType = a.type;
            var bType = b.type;

            // An Instance with no a equals Null or None even if it still carries a string s.
            if (aType == AttType.Instance && (bType == AttType.Null || bType == AttType.None))
            {
                return a.a == null;
            }
            if (bType == AttType.Instance && (aType == AttType.Null || aType == AttType.None))
            {
                return b.a == null;
            }

            // None and Null are treated alike. A null-like value equals any value whose IsNull is
            // true, for example a List whose list is null.
            var an = aType == AttType.Null || aType == AttType.None;
            var bn = bType == AttType.Null || bType == AttType.None;

            if (an && !bn) return b.IsNull;
            if (an && bn) return true;
            if (!an && bn) return a.IsNull;

            // Int and Float compare by numeric value, so Int 2 equals Float 2.0; i is converted to
            // float for the mixed case.
            if (aType == AttType.Int)
            {
                if (bType == AttType.Int) return a.i == b.i;
                if (bType == AttType.Float) return a.i == b.f;
            }
            else if (aType == AttType.Float)
            {
                if (bType == AttType.Float) return a.f == b.f;
                if (bType == AttType.Int) return a.f == b.i;
            }

            if (aType == AttType.Asset && bType == AttType.Asset)
            {
                // Assets compare by reference id, not by object identity; a value with no UniAsset
                // has no id, so two such values are equal.
                return a.Get<UniAsset>()?.GetReferenceId() == b.Get<UniAsset>()?.GetReferenceId();
            }

            // Past this point, any remaining pair of different kinds is unequal, for example Bool
            // true and Int 1.
            if (aType != bType) return false;

            return aType switch
            {
                AttType.Bool        => a.b == b.b,
                AttType.String      => a.s == b.s,
                AttType.Instance    => a.a == b.a,

                AttType.Vector3     => a.v3 == b.v3,
                AttType.Quaternion   or AttType.Color => a.f0 == b.f0 && a.f1 == b.f1 && a.f2 == b.f2 && a.f3 == b.f3,
                AttType.List        => object.Equals(a.list, b.list),
                AttType.Dictionary  => object.Equals(a.dict, b.dict),

                _ => false,
            };
        }

        #region Arithmetic Operators
        /// <summary>
        /// Adds numbers, vectors and colours, and concatenates text. Null on either side gives
        /// Null, None on the left acts as zero, and a pair with no rule returns a unchanged.
        /// </summary>
        public static UniData operator +(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;

            if (at == AttType.Null || bt == AttType.Null) return new UniData(AttType.Null);
            // Asset on either side turns the result into the concatenated ToString texts of both
            // operands.
            if (at == AttType.Asset || bt == AttType.Asset) return new UniData(a.ToString() + b.ToString());

            switch (at)
            {
                case AttType.Int:
                    if (bt == AttType.Int) return new UniData(a.i + b.i);
                    if (bt == AttType.Float) return new UniData(a.i + b.f);
                    break;
                case AttType.Float:
                    if (bt == AttType.Int) return new UniData(a.f + b.i);
                    if (bt == AttType.Float) return new UniData(a.f + b.f);
                    break;
                // None acts as zero, so None + Int 3 gives Int 3; for other right-hand kinds the
                // checks below still apply.
                case AttType.None:
                    if (bt == AttType.Int) return new UniData(b.i);
                    if (bt == AttType.Float) return new UniData(b.f);
                    break;
                // A String on the left always gives a String, so "x" + Int 3 gives "x3".
                case AttType.String:
                    if (bt == AttType.String) return new UniData(a.s + b.s);
                    else return new UniData(a.s + b.ToString()); // auto cast (to-string)
                case AttType.Vector3:
                    if (bt == AttType.Vector3) return new UniData(a.v3 + b.v3);
                    break;
                case AttType.Color:
                    if (bt == AttType.Color) return new UniData(a.l + b.l);
                    break;
            }

            // Reached for a non-string left operand, so None + "s" gives "[null]s", because
            // ToString of None with o null is "[null]".
            if (bt == AttType.String) return new UniData(a.ToString() + b.s);

            // Unsupported pairs, such as Bool + Int, return the left operand unchanged instead of
            // failing.
            return a;
        }

        /// <summary>
        /// Same pattern as +, without string or asset handling. None on the left negates the right
        /// operand, so None − Float 2.5 gives −2.5.
        /// </summary>
        public static UniData operator -(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;

            if (at == AttType.Null || bt == AttType.Null) return new UniData(AttType.Null);

            switch (at)
            {
                case AttType.Int:
                    if (bt == AttType.Int) return new UniData(a.i - b.i);
                    if (bt == AttType.Float) return new UniData(a.i - b.f);
                    break;
                case AttType.Float:
                    if (bt == AttType.Int) return new UniData(a.f - b.i);
                    if (bt == AttType.Float) return new UniData(a.f - b.f);
                    break;
                case AttType.None:
                    if (bt == AttType.Int) return new UniData(-b.i);
                    if (bt == AttType.Float) return new UniData(-b.f);
                    break;
                case AttType.Vector3:
                    if (bt == AttType.Vector3) return new UniData(a.v3 - b.v3);
                    break;
                case AttType.Color:
                    if (bt == AttType.Color) return new UniData(a.l - b.l);
                    break;
            }

            return a;
        }

        /// <summary>
        /// Scales a Vector3 by a number on either side through the f field, which an Int also
        /// fills. Quaternions compose or rotate, and colours multiply by component.
        /// </summary>
        public static UniData operator *(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;

            if (at == AttType.Null || bt == AttType.Null) return new UniData(AttType.Null);

            switch (at)
            {
                case AttType.Int:
                    if (bt == AttType.Int) return new UniData(a.i * b.i);
                    if (bt == AttType.Float) return new UniData(a.i * b.f);
                    if (bt == AttType.Vector3) return new UniData(b.v3 * a.f);
                    break;
                case AttType.Float:
                    if (bt == AttType.Int) return new UniData(a.f * b.i);
                    if (bt == AttType.Float) return new UniData(a.f * b.f);
                    if (bt == AttType.Vector3) return new UniData(b.v3 * a.f);
                    break;
                case AttType.Vector3:
                    if (bt == AttType.Int || bt == AttType.Float) return new UniData(a.v3 * b.f);
                    break;
                // Quaternion × Quaternion gives the combined rotation; Quaternion × Vector3 gives
                // the rotated vector as a Vector3 value.
                case AttType.Quaternion:
                    if (bt == AttType.Quaternion) return new UniData(a.q * b.q);
                    else if (bt == AttType.Vector3) return new UniData(a.q * b.v3);
                    break;
                case AttType.Color:
                    if (bt == AttType.Color) return new UniData(a.l * b.l);
                    break;
            }

            return a;
        }

        /// <summary>
        /// Int % Int 0 throws DivideByZeroException; with a Float on either side the result follows
        /// float rules, and 5 % 0.0 gives NaN.
        /// </summary>
        public static UniData operator %(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;

            if (at == AttType.Null || bt == AttType.Null) return new UniData(AttType.Null);

            if(at == AttType.Int)
            {
                if (bt == AttType.Int) return new UniData(a.i % b.i);
                if (bt == AttType.Float) return new UniData(a.i % b.f);
            }
            else if (at == AttType.Float)
            {
                if (bt == AttType.Int) return new UniData(a.f % b.i);
                if (bt == AttType.Float) return new UniData(a.f % b.f);
            }

            return a;
        }

        /// <summary>
        /// Int / Int is integer division that truncates, so 7 / 2 gives 3 while 7 / 2.0 gives Float
        /// 3.5; Int / Int 0 throws, and float division by zero gives infinity.
        /// </summary>
        public static UniData operator /(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;

            if (at == AttType.Null || bt == AttType.Null) return new UniData(AttType.Null);

            switch (at)
            {
                case AttType.Int:
                    if (bt == AttType.Int) return new UniData(a.i / b.i);
                    if (bt == AttType.Float) return new UniData(a.i / b.f);
                    break;
                case AttType.Float:
                    if (bt == AttType.Int) return new UniData(a.f / b.i);
                    if (bt == AttType.Float) return new UniData(a.f / b.f);
                    break;
                // Divides each component by the number, reading f so an Int divisor works as well;
                // (4,2,0) / 2 gives (2,1,0).
                case AttType.Vector3:
                    if (bt == AttType.Int || bt == AttType.Float) return new UniData(a.v3 / b.f);
                    break;
            }

            return a;
        }

        /// <summary>
        /// Negates only Bool values; any other kind comes back unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UniData operator !(UniData a)
        {
            if (a.type == AttType.Bool) return new UniData(!a.b);
            return a;
        }

        /// <summary>
        /// Logical AND for two Bools and bitwise AND for two Ints; the | operator below follows the
        /// same rules with OR.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UniData operator &(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;

            if (at == AttType.Null || bt == AttType.Null) return new UniData(AttType.Null);

            if (at == AttType.Bool && bt == AttType.Bool) return new UniData(a.b & b.b);
            if (at == AttType.Int && bt == AttType.Int) return new UniData(a.i & b.i);

            return a;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UniData operator |(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;

            if (at == AttType.Null || bt == AttType.Null) return new UniData(AttType.Null);

            if (at == AttType.Bool && bt == AttType.Bool) return new UniData(a.b | b.b);
            if (at == AttType.Int && bt == AttType.Int) return new UniData(a.i | b.i);

            return a;
        }
        #endregion

        #region Logical Operators
        /// <summary>
        /// Returns a Bool UniData rather than a bool, so a caller needs its b field; use Equals for
        /// a plain bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UniData operator ==(UniData a, UniData b)
        {
            return new UniData(EqualsCore(a, b));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UniData operator !=(UniData a, UniData b)
        {
            return new UniData(!EqualsCore(a, b));
        }

        /// <summary>
        /// Only Int and Float pairs compare; any other pair, including Null operands, gives Bool
        /// false rather than Null. The three operators below follow the same rules.
        /// </summary>
        public static UniData operator >(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;
            bool result = false;

            if (at == AttType.Int)
            {
                if (bt == AttType.Int) result = a.i > b.i;
                else if (bt == AttType.Float) result = a.i > b.f;
            }
            else if (at == AttType.Float)
            {
                if (bt == AttType.Float) result = a.f > b.f;
                else if (bt == AttType.Int) result = a.f > b.i;
            }

            return new UniData(result);
        }

        public static UniData operator <(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;
            bool result = false;

            if (at == AttType.Int)
            {
                if (bt == AttType.Int) result = a.i < b.i;
                else if (bt == AttType.Float) result = a.i < b.f;
            }
            else if (at == AttType.Float)
            {
                if (bt == AttType.Float) result = a.f < b.f;
                else if (bt == AttType.Int) result = a.f < b.i;
            }

            return new UniData(result);
        }

        public static UniData operator >=(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;
            bool result = false;

            if (at == AttType.Int)
            {
                if (bt == AttType.Int) result = a.i >= b.i;
                else if (bt == AttType.Float) result = a.i >= b.f;
            }
            else if (at == AttType.Float)
            {
                if (bt == AttType.Float) result = a.f >= b.f;
                else if (bt == AttType.Int) result = a.f >= b.i;
            }

            return new UniData(result);
        }

        public static UniData operator <=(UniData a, UniData b)
        {
            var at = a.type;
            var bt = b.type;
            bool result = false;

            if (at == AttType.Int)
            {
                if (bt == AttType.Int) result = a.i <= b.i;
                else if (bt == AttType.Float) result = a.i <= b.f;
            }
            else if (at == AttType.Float)
            {
                if (bt == AttType.Float) result = a.f <= b.f;
                else if (bt == AttType.Int) result = a.f <= b.i;
            }

            return new UniData(result);
        }
        #endregion

        /// <summary>
        /// Text for display, using Unity rich-text tags for Instance and Color. An Asset is
        /// resolved through ProjectManagerBase.instance and shows its full path, or "Missing!" when
        /// the id is not found.
        /// </summary>
        public override string ToString()
        {
            // Fallback for kinds without their own case: "[null]" when o is empty, otherwise "No
            // Value!", so an Object value holding something prints "No Value!".
            var lost = o == null ? "[null]" : "No Value!";

            // The Instance cases drop the first seven characters of the assembly full name (the
            // length of "Global" plus one), so "Global.Player" shows "Player"; a name shorter than
            // seven characters throws.
            return type switch
            {
                AttType.Null         => "[null]",
                AttType.Float        => f.ToString(),
                AttType.Int          => i.ToString(),
                AttType.Bool         => b.ToString(),
                AttType.String       => s,
                AttType.Asset =>
                    o == null
                        ? "Asset [null]"
                        : $"Asset {ProjectManagerBase.instance.FindItemByID(Get<UniAsset>()?.GetReferenceId())?.FullPathName ?? "Missing!"}",
                AttType.Instance =>
                    a?.uniObject is { } uniObject
                        ? $"Component <b>{uniObject.data.name}</b>:{{{a.assembly.fullname[("Global".Length + 1)..]}}}"
                        : a != null
                            ? $"Instance {{{a.assembly.fullname[("Global".Length + 1)..]}}}"
                            : $"Instance [null]",
                AttType.Vector3      => $"Vector3 [{v3.x}, {v3.y}, {v3.z}]",
                AttType.Quaternion   => $"Quaternion [{q.x}, {q.y}, {q.z}, {q.w}]",
                AttType.Color        => $"Color [{l.r}, {l.g}, {l.b}, {l.a}] <color=#{ColorUtility.ToHtmlStringRGBA(new Color(l.r, l.g, l.b, l.a))}>█</color>",
                AttType.List         => list != null ? $"List [{list.Count}]" : "List [null]",
                AttType.Dictionary   => dict != null ? $"Dictionary [{dict.Count}]" : "Dictionary [null]",
                _ => lost,
            };
        }
        #region Utilities
        /// <summary>
        /// Created once on first use and shared by every Serialize call. Nulls are omitted, no type
        /// names are written, nesting is limited to 8 levels and reference loops are skipped.
        /// </summary>
        private static JsonSerializerSettings _settings;
        private static JsonSerializerSettings settings
        {
            get => _settings ??= new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 8,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            };
        }

        /// <summary>
        /// Writes compact JSON. Only type and V appear, because the other members are
        /// NonSerialized, JsonIgnore or static.
        /// </summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, settings);
        }

        /// <summary>
        /// Uses Json.NET's default settings, not the shared settings used by Serialize.
        /// </summary>
        public static UniData Deserialize(string data)
        {
            return JsonConvert.DeserializeObject<UniData>(data);
        }
        #endregion

        /// <summary>
        /// Appends an indented, rich-text tree of data to builder, recursing into instance
        /// properties, list items and dictionary entries until deep reaches maxDeep. For example, a
        /// List of two Ints at deep 0 prints a bold "+" line for name followed by "0" and "1" lines
        /// indented three spaces.
        /// </summary>
        public static void GetValueInspectionTree(System.Text.StringBuilder builder, string name, UniData data, int deep, int maxDeep)
        {
            if (builder is null)
            {
                builder = new();
            }

            // Stops exactly at maxDeep, so a call with maxDeep 1 prints only the root line; the
            // check is for equality, so a start with deep above maxDeep never stops here.
            if (deep == maxDeep) return;

            var js = false;

            // A node expands only when it has children to show: an instance with at least one
            // property that is set, or a non-empty list or dictionary.
            if (!data.IsNull)
            {
                switch (data.type)
                {
                    case AttType.Instance:
                        js = data.a != null && data.a.properties != null
                            && Array.FindAll(data.a.properties, x => x.property != null).Length > 0;
                        break;
                    case AttType.List:
                        js = data.list != null && data.list.Count > 0;
                        break;
                    case AttType.Dictionary:
                        js = data.dict != null && data.dict.Count > 0;
                        break;
                }
            }

            // Nested nodes that expand get a blank line before and after, which visually separates
            // their subtrees; the root gets none.
            builder.Append(js && deep > 0 ? "\n" : "");

            // Three spaces of indent per level; leaf names get two extra spaces so they line up
            // with the text after "+ " on expandable siblings.
            builder.Append(new string(' ', 3 * deep));
            builder.AppendLine((js ? ("+ <b>" + name + "</b>") : ("  " + name)) + " : <i><color=#2487B4>" + data.ToString() + "</color></i>");

            if (js)
            {
                switch (data.type)
                {
                    case AttType.Instance:
                        // Skips properties whose property is null, matching the check used to set
                        // js.
                        for (int i = 0; i < data.a.properties.Length; i++)
                            if (data.a.properties[i].property != null)
                                GetValueInspectionTree(builder, data.a.properties[i].property.name, data.a.properties[i].Data, deep + 1, maxDeep);
                        break;
                    case AttType.List:
                        // List items are labelled by their position, starting at 0.
                        int n = 0;
                        foreach (var d in data.list)
                        {
                            GetValueInspectionTree(builder, n.ToString(), d, deep + 1, maxDeep);
                            n++;
                        }
                        break;
                    case AttType.Dictionary:
                        foreach (var d in data.dict)
                            GetValueInspectionTree(builder, d.Key.ToString(), d.Value, deep + 1, maxDeep);
                        break;
                }
            }

            builder.Append(js && deep > 0 ? "\n" : "");
        }

        /// <summary>
        /// Copies lists and dictionaries recursively, including dictionary keys. A List or
        /// Dictionary value needs a non-null collection, since Count is read before anything else.
        /// </summary>
        public readonly UniData DeepClone()
        {
            if (type == AttType.List)
            {
                var newlist = new UniList(list.Count);
                foreach (var item in list)
                {
                    newlist.Add(item.DeepClone());
                }
                return new UniData(newlist);
            }

            if (type == AttType.Dictionary)
            {
                var newdict = new UniDictionary(dict.Count);
                foreach (var item in dict)
                {
                    newdict.Add(item.Key.DeepClone(), item.Value.DeepClone());
                }
                return new UniData(newdict);
            }

            // Every other kind is returned by value, so instances, assets and wrapped objects are
            // still shared with the original.
            return this;
        }
    }
}

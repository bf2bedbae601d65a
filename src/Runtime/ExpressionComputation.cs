/*
 * Decides whether an operator in a parsed expression is valid for its operand types, and what type
 * the expression yields. FillOpDefinitions builds a static table of allowed (operator, left type,
 * right type, result type) rows once. CheckOpDefinition then types the operator's neighbouring
 * entries in an Op list through ResolveOperandTypes and returns the first table row that fits. The
 * other static helpers convert between AttType values, the script type names in Globals, and .NET
 * types. The table is shared static state, so FillOpDefinitions must run before any
 * CheckOpDefinition call.
 */
using System;
using System.Collections.Generic;
using Mivalix.Runtime;
using Mivalix.RuntimeData;

namespace Mivalix.Runtime
{
    /// <summary>
    /// One row of the operator table: the operator, the type required on its left (pre), the type
    /// required on its right (pro), and the type the expression produces (ret). AttType.None on a
    /// side means that side must be absent, as in unary minus. AttType.Object on a side accepts any
    /// operand there, and does not even require one to be present.
    /// </summary>
    public class OpDefinition
    {
        public Operand op;
        /// <summary>
        /// Only pre and pro take part in matching; ret is carried along so the caller gets the
        /// expression's type from the matched row.
        /// </summary>
        public AttType ret, pre, pro;

        /// <summary>
        /// The arguments come in the order left, right, result, while the fields are declared ret,
        /// pre, pro. Table rows therefore read as (op, left, right, result).
        /// </summary>
        public OpDefinition(Operand op, AttType pre, AttType pro, AttType ret)
        {
            this.op = op;
            this.pre = pre;
            this.pro = pro;
            this.ret = ret;
        }
    }

    /// <summary>
    /// Pairs a left and a right operand type, with no operator or result type; it is only ever
    /// filled through its constructor.
    /// </summary>
    class NonOpDefinition
    {
        public AttType pre, pro;

        public NonOpDefinition(AttType pre, AttType pro)
        {
            this.pre = pre;
            this.pro = pro;
        }
    }

    public class TypeComputation 
    {
        /// <summary>
        /// Stays null until FillOpDefinitions creates it. Rows are searched in insertion order, so
        /// when two rows fit the same operands the earlier one wins.
        /// </summary>
        static List<OpDefinition> opDef;
        /// <summary>
        /// Adds rows only on the first call. Any later call sees opDef already set and returns at
        /// once, so the table never gets duplicate rows.
        /// </summary>
        public static void FillOpDefinitions() 
        {
            if(opDef == null) { opDef = new List<OpDefinition>(); }
            else return;

            // + OP
            opDef.Add( new OpDefinition(Operand.Plus, AttType.None, AttType.Int, AttType.Int) );
            // Rows with None on the left describe unary plus: for "+2.5" there is no left operand,
            // the right is Float, and the result is Float.
            opDef.Add( new OpDefinition(Operand.Plus, AttType.None, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Int, AttType.Int, AttType.Int) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Float, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Int, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Float, AttType.Int, AttType.Float) );
            // String concatenation accepts an Int, Bool or Float on one side with a String on the
            // other. Bool + Bool has no row, so CheckOpDefinition returns null for it.
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Int, AttType.String, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Bool, AttType.String, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Float, AttType.String, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.String, AttType.Int, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.String, AttType.Float, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.String, AttType.Bool, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.String, AttType.String, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Vector3, AttType.Vector3, AttType.Vector3) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Color, AttType.Color, AttType.Color) );
            // Object acts as a wildcard on the left, so this row accepts any left type before a
            // String. Vector3 + String finds no exact row earlier and lands here, yielding String;
            // Int + String stops at the earlier Int,String row with the same result. The wildcard
            // does not test presence, so a unary + before a String also matches here.
            opDef.Add( new OpDefinition(Operand.Plus, AttType.Object, AttType.String, AttType.String) );
            opDef.Add( new OpDefinition(Operand.Plus, AttType.String, AttType.Object, AttType.String) );

            // - OP
            opDef.Add( new OpDefinition(Operand.Minus, AttType.None, AttType.Int, AttType.Int) );
            // Unary minus is limited to Int and Float; Vector3 and Color have only binary minus
            // rows.
            opDef.Add( new OpDefinition(Operand.Minus, AttType.None, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Minus, AttType.Int, AttType.Int, AttType.Int) );
            opDef.Add( new OpDefinition(Operand.Minus, AttType.Float, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Minus, AttType.Int, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Minus, AttType.Float, AttType.Int, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Minus, AttType.Vector3, AttType.Vector3, AttType.Vector3) );
            opDef.Add( new OpDefinition(Operand.Minus, AttType.Color, AttType.Color, AttType.Color) );

            // * OP
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Int, AttType.Int, AttType.Int) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Float, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Int, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Float, AttType.Int, AttType.Float) );
            // Quaternion * Vector3 yields Vector3, but there is no Vector3 * Quaternion row, so
            // operand order matters.
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Quaternion, AttType.Quaternion, AttType.Quaternion) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Quaternion, AttType.Vector3, AttType.Vector3) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Color, AttType.Color, AttType.Color) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Vector3, AttType.Float, AttType.Vector3) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Vector3, AttType.Int, AttType.Vector3) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Float, AttType.Vector3, AttType.Vector3) );
            opDef.Add( new OpDefinition(Operand.Multiply, AttType.Int, AttType.Vector3, AttType.Vector3) );

            // % OP
            opDef.Add( new OpDefinition(Operand.Modulo, AttType.Int, AttType.Int, AttType.Int) );
            // Modulo accepts the same four numeric pairs as division, but it has no Vector3 rows.
            opDef.Add( new OpDefinition(Operand.Modulo, AttType.Float, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Modulo, AttType.Int, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Modulo, AttType.Float, AttType.Int, AttType.Float) );

            // / OP
            opDef.Add( new OpDefinition(Operand.Divide, AttType.Int, AttType.Int, AttType.Int) );
            opDef.Add( new OpDefinition(Operand.Divide, AttType.Float, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Divide, AttType.Int, AttType.Float, AttType.Float) );
            opDef.Add( new OpDefinition(Operand.Divide, AttType.Float, AttType.Int, AttType.Float) );
            // A Vector3 can only be divided by a scalar on the right; Float / Vector3 has no row.
            opDef.Add( new OpDefinition(Operand.Divide, AttType.Vector3, AttType.Float, AttType.Vector3) );
            opDef.Add( new OpDefinition(Operand.Divide, AttType.Vector3, AttType.Int, AttType.Vector3) );

            // & OP
            opDef.Add( new OpDefinition(Operand.And, AttType.Int, AttType.Int, AttType.Int) );

            // | OP
            opDef.Add( new OpDefinition(Operand.Or, AttType.Int, AttType.Int, AttType.Int) );

            // & OP
            opDef.Add( new OpDefinition(Operand.And, AttType.Bool, AttType.Bool, AttType.Bool) );

            // | OP
            opDef.Add( new OpDefinition(Operand.Or, AttType.Bool, AttType.Bool, AttType.Bool) );

            // ! OP
            opDef.Add( new OpDefinition(Operand.Not, AttType.None, AttType.Bool, AttType.Bool) );

            // && OP
            opDef.Add( new OpDefinition(Operand.AndAnd, AttType.Bool, AttType.Bool, AttType.Bool) );

            // | | OP
            opDef.Add( new OpDefinition(Operand.OrOr, AttType.Bool, AttType.Bool, AttType.Bool) );

            // ++ OP
            opDef.Add( new OpDefinition(Operand.PlusPlus, AttType.Int, AttType.None, AttType.Int) );
            // The ++ and -- rows carry their operand on the left and None on the right. An
            // operator with no left operand and a number on the right therefore finds no row here.
            opDef.Add( new OpDefinition(Operand.PlusPlus, AttType.Float, AttType.None, AttType.Float) );

            // -- OP
            opDef.Add( new OpDefinition(Operand.MinusMinus, AttType.Int, AttType.None, AttType.Int) );
            opDef.Add( new OpDefinition(Operand.MinusMinus, AttType.Float, AttType.None, AttType.Float) );

            // < OP
            opDef.Add( new OpDefinition(Operand.Lower, AttType.Int, AttType.Int, AttType.Bool) );
            // Ordering comparisons yield Bool for any mix of Int and Float.
            opDef.Add( new OpDefinition(Operand.Lower, AttType.Float, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Lower, AttType.Int, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Lower, AttType.Float, AttType.Int, AttType.Bool) );
            // With Object as the left wildcard and Null on the right, "x < null" matches whatever
            // x resolves to, as do the matching >, <= and >= rows.
            opDef.Add( new OpDefinition(Operand.Lower, AttType.Object, AttType.Null, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Lower, AttType.Null, AttType.Object, AttType.Bool) );

            // > OP
            opDef.Add( new OpDefinition(Operand.Greater, AttType.Int, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Greater, AttType.Float, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Greater, AttType.Int, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Greater, AttType.Float, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Greater, AttType.Object, AttType.Null, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.Greater, AttType.Null, AttType.Object, AttType.Bool) );

            // <= OP
            opDef.Add( new OpDefinition(Operand.LowerOrEqual, AttType.Int, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.LowerOrEqual, AttType.Float, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.LowerOrEqual, AttType.Int, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.LowerOrEqual, AttType.Float, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.LowerOrEqual, AttType.Object, AttType.Null, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.LowerOrEqual, AttType.Null, AttType.Object, AttType.Bool) );

            // >= OP
            opDef.Add( new OpDefinition(Operand.GreaterOrEqual, AttType.Int, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.GreaterOrEqual, AttType.Float, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.GreaterOrEqual, AttType.Int, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.GreaterOrEqual, AttType.Float, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.GreaterOrEqual, AttType.Object, AttType.Null, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.GreaterOrEqual, AttType.Null, AttType.Object, AttType.Bool) );

            // == OP
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Int, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Float, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Int, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Float, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.String, AttType.String, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Enum, AttType.Enum, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Int, AttType.Enum, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Enum, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Bool, AttType.Bool, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Class, AttType.Class, AttType.Bool) );
            // Object,Null and Null,Object let any operand be compared with null. Null,Object is
            // used when the left side itself resolves to Null.
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Object, AttType.Null, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Null, AttType.Object, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Vector3, AttType.Vector3, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Quaternion, AttType.Quaternion, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Color, AttType.Color, AttType.Bool) );
            // Object on both sides is the last == row and acts as a catch-all. Any pair not
            // matched above, such as Vector3 == String, ends here and yields Bool.
            opDef.Add( new OpDefinition(Operand.EqualEqual, AttType.Object, AttType.Object, AttType.Bool) );

            // != OP
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Int, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Float, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Int, AttType.Float, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Float, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.String, AttType.String, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Enum, AttType.Enum, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Int, AttType.Enum, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Enum, AttType.Int, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Bool, AttType.Bool, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Class, AttType.Class, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Object, AttType.Null, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Null, AttType.Object, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Vector3, AttType.Vector3, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Quaternion, AttType.Quaternion, AttType.Bool) );
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Color, AttType.Color, AttType.Bool) );
            // The != rows mirror the sixteen == rows one for one, including the final
            // Object,Object catch-all.
            opDef.Add( new OpDefinition(Operand.NotEqual, AttType.Object, AttType.Object, AttType.Bool) );  
        }

        /// <summary>
        /// Returns the first table row that fits the operator at ops[index] and its neighbouring
        /// operands, or null when none does, since List.Find returns the default value.
        /// chainPreType forces the left operand's type; AttType.None keeps the type resolved from
        /// the left entry. Needs opDef filled by FillOpDefinitions first.
        /// </summary>
        public static OpDefinition CheckOpDefinition( List<Op> ops, int index, AttType chainPreType = AttType.None) 
        {
            // Prepare parameters
            Att pre, pro;
            AttType preType, proType;
            // Operands are the first Att of the entries just before and just after index.
            ResolveOperandTypes(ops, index, chainPreType, out pre, out pro, out preType, out proType);
            Operand op = ops[index].op;

            // The lambda tests the operator first, then the left side, then the right; a row
            // matches only when all three hold.
            return opDef.Find(obj =>
            {
                if (obj.op == op)
                {
                    // A side fits when the row's type is the Object wildcard, or the row expects
                    // nothing and no operand exists, or an operand exists whose known type equals
                    // the row's. An operand that resolved to None only fits Object rows. Int +
                    // Float skips rows 43 to 46 and matches the Int,Float row, returning Float.
                    if ((obj.pre == AttType.Object) ||
                        ((obj.pre == AttType.None && pre == null) || (pre != null && preType != AttType.None && obj.pre == preType)))
                    {
                        // pro operand is found
                        if ((obj.pro == AttType.Object) || (obj.pro == AttType.None && pro == null) || (pro != null && proType != AttType.None && obj.pro == proType))
                        { return true; }
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Fills the four out values from the neighbours of ops[index]. An operand is null when its
        /// neighbour is outside the list or has no atts, and its type then stays AttType.None.
        /// </summary>
        public static void ResolveOperandTypes(List<Op> ops, int index, AttType chainPreType, 
            out Att pre, out Att pro, out AttType preType, out AttType proType)
        {
            // These defaults are what CheckOpDefinition reads as a missing operand: a null Att.
            pre = null; pro = null;
            preType = AttType.None; proType = AttType.None;

            if (index > 0 && ops[(index - 1)].atts != null && ops[(index - 1)].atts.Count > 0)
            {
                // Only atts[0] is read, so any further attributes on the neighbour entry do not
                // affect typing.
                pre = ops[(index - 1)].atts[0];
                // Context operands carry their type directly in attType.
                if (pre.type == AttType.Context)
                {
                    preType = (pre as Context).attType;
                }
                else if (pre.type == AttType.Method)
                {
                    // A method operand is typed by the name of its return assembly, mapped through
                    // GetAttTypeFromAssemblyName; an unknown name gives None. With no return
                    // assembly the type stays AttType.Method, which no table row lists, so only
                    // Object wildcard rows can match it.
                    var methodReturnType = (pre as Mthd).assembly?.returnAssembly?.name;
                    preType = methodReturnType != null ? GetAttTypeFromAssemblyName(methodReturnType) : pre.type;
                }
                else if (pre.type == AttType.Property)
                {
                    // A property whose return assembly is an enum is typed Enum whatever its name.
                    // Other properties map their return assembly name the same way methods do.
                    if ((pre as Prop).assembly?.returnAssembly?.kind == AssemblyKind.Enum)
                    {
                        preType = AttType.Enum;
                    }
                    else
                    {
                        var propReturnType = (pre as Prop).assembly?.returnAssembly?.name;
                        preType = propReturnType != null ? GetAttTypeFromAssemblyName(propReturnType) : pre.type;
                    }
                }
                else
                { 
                    // Any other kind of attribute uses its own type field unchanged.
                    preType = pre.type;
                }

                // A caller-supplied chainPreType replaces the resolved left type, but only when a
                // left operand exists; with none, preType stays None.
                if (chainPreType != AttType.None)
                {
                    preType = chainPreType;
                }
            }

            // The right operand requires index to be below the last position, so an operator at
            // the end of the list gets pro null.
            if (index < (ops.Count - 1) && ops[(index + 1)].atts != null && ops[(index + 1)].atts.Count > 0)
            {
                // The right side is typed by the same rules as the left, except that chainPreType
                // never applies to it.
                pro = ops[(index + 1)].atts[0];
                if (pro.type == AttType.Context)
                {
                    proType = (pro as Context).attType;
                }
                else if (pro.type == AttType.Method)
                {
                    var methodReturnType = (pro as Mthd).assembly?.returnAssembly?.name;
                    proType = methodReturnType != null ? GetAttTypeFromAssemblyName(methodReturnType) : pro.type;
                }
                else if (pro.type == AttType.Property)
                {
                    // As on the left side, an enum-valued property is typed as Enum, then folded
                    // into Int below.
                    if ((pro as Prop).assembly?.returnAssembly?.kind == AssemblyKind.Enum)
                    {
                        proType = AttType.Enum;
                    }
                    else
                    {
                        var propReturnType = (pro as Prop).assembly?.returnAssembly?.name;
                        proType = propReturnType != null ? GetAttTypeFromAssemblyName(propReturnType) : pro.type;
                    }
                }
                else
                { 
                    proType = pro.type; 
                }
            }

            // Enum is always constant.
            if (preType == AttType.Enum) { preType = AttType.Int; }
            // Folding happens after both sides are typed. For example, an enum property == 3
            // resolves to Int,Int and matches a Bool-returning row.
            if (proType == AttType.Enum) { proType = AttType.Int; }
        }

        /// <summary>
        /// Returns the script-facing name for an operand's type, or null when there is no operand;
        /// att is only tested for null. Types with a Globals name use it (Float gives "float",
        /// Color gives "rgba"). Other types fall back to the lower-cased enum name, so AttType.Enum
        /// gives "enum".
        /// </summary>
        public static string GetOperandTypeName(Att att, AttType type)
        {
            if (att == null) return null;

            // An empty string from the mapping means the type has no script name.
            string assemblyName = GetAssemblyNameFromAttType(type);
            if (!string.IsNullOrEmpty(assemblyName)) { return assemblyName; }

            return type.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively against the Globals constants, so "Float"
        /// gives AttType.None. Every name matched here maps back unchanged through
        /// GetAssemblyNameFromAttType.
        /// </summary>
        public static AttType GetAttTypeFromAssemblyName(string name)
        {
            switch(name)
            {
                case Globals.nullTypeName: return AttType.Null;
                case Globals.intTypeName: return AttType.Int;
                case Globals.floatTypeName: return AttType.Float;
                case Globals.stringTypeName: return AttType.String;
                case Globals.boolTypeName: return AttType.Bool;
                case Globals.vector3TypeName: return AttType.Vector3;
                case Globals.quaternionTypeName: return AttType.Quaternion;
                case Globals.colorTypeName: return AttType.Color;
                case Globals.listTypeName: return AttType.List;
                case Globals.dictionaryTypeName: return AttType.Dictionary;
                case Globals.objectTypeName: return AttType.Object;
                case Globals.scriptTypeName: return AttType.Instance;
                case Globals.assetTypeName: return AttType.Asset;
                case Globals.uniObjectTypeName: return AttType.UniObject;
            }

            return AttType.None;
        }

        /// <summary>
        /// The inverse of GetAttTypeFromAssemblyName over the same fourteen types. Any other
        /// AttType, such as Enum, Class or Method, yields the empty string.
        /// </summary>
        public static string GetAssemblyNameFromAttType(AttType type)
        {
            switch(type)
            {
                case AttType.Null: return Globals.nullTypeName;
                case AttType.Int: return Globals.intTypeName;
                case AttType.Float: return Globals.floatTypeName;
                case AttType.String: return Globals.stringTypeName;
                case AttType.Bool: return Globals.boolTypeName;
                case AttType.Vector3: return Globals.vector3TypeName;
                case AttType.Quaternion: return Globals.quaternionTypeName;
                case AttType.Color: return Globals.colorTypeName;
                case AttType.List: return Globals.listTypeName;
                case AttType.Dictionary: return Globals.dictionaryTypeName;
                case AttType.Object: return Globals.objectTypeName;
                case AttType.Instance: return Globals.scriptTypeName;
                case AttType.Asset: return Globals.assetTypeName;
                case AttType.UniObject: return Globals.uniObjectTypeName;
            }

            return "";
        }

        /// <summary>
        /// Maps a .NET type to its script type name by exact Type equality, so a double or a
        /// subclass of UniData gets voidTypeName. Unity's Vector3, Quaternion and Color map to
        /// "vector3", "quaternion" and "rgba".
        /// </summary>
        public static string GetLocalType(Type sourceType)
        {
            string ret = Globals.voidTypeName;

            if (sourceType == typeof(int)) ret = Globals.intTypeName;
            else if(sourceType == typeof(float)) ret = Globals.floatTypeName;
            else if(sourceType == typeof(string)) ret = Globals.stringTypeName;
            else if(sourceType == typeof(bool)) ret = Globals.boolTypeName;

            else if(sourceType == typeof(UnityEngine.Vector3)) ret = Globals.vector3TypeName;
            else if(sourceType == typeof(UnityEngine.Quaternion)) ret = Globals.quaternionTypeName;
            else if(sourceType == typeof(UnityEngine.Color)) ret = Globals.colorTypeName;

            else if(sourceType == typeof(UniList)) ret = Globals.listTypeName;
            else if(sourceType == typeof(UniDictionary)) ret = Globals.dictionaryTypeName;
            else if(sourceType == typeof(UniData)) ret = Globals.objectTypeName;
            else if(sourceType == typeof(AssemblyInstance)) ret = Globals.scriptTypeName;
            else if(sourceType == typeof(UniAsset)) ret = Globals.assetTypeName;
            else if(sourceType == typeof(UniObject)) ret = Globals.uniObjectTypeName;

            return ret;
        }

        /// <summary>
        /// True unless source is Globals.globalNamespace, a dot, and one of eleven built-in names.
        /// "Global.int" gives false, while "int", "Global.object" and "Global.UniAsset" give true,
        /// because the object, uniscript, task, asset and UniObject names are not in the list.
        /// </summary>
        public static bool IsParameterTypeOfDerivationOfScript(string source)
        {
            return !(
                source == (Globals.globalNamespace + '.' + Globals.boolTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.dictionaryTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.floatTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.intTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.listTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.nullTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.quaternionTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.colorTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.stringTypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.vector3TypeName) ||
                source == (Globals.globalNamespace + '.' + Globals.voidTypeName));
        }
    }
}

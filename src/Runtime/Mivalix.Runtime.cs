/*
 * Newtonsoft.Json converters that choose the concrete subclass for Assembly and Att values while
 * reading JSON. Each converter reads a whole object first and looks up an integer field, "kind"
 * for Assembly and "type" for Att. It maps that number to a subclass through a switch, creates an
 * instance and fills it from the buffered object with the serializer. A missing or unmatched
 * number yields the base type. Writing is switched off, so output uses the serializer's default
 * handling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mivalix.Assemblies;
using Mivalix.CodeEditor;
using Mivalix.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivalix.Runtime {
    /// <summary>
    /// 自定义序列化/反序列化
    /// </summary> 
    public class AssemblyItemConverter : JsonConverter {
        /// <summary>
        /// Subclasses are accepted too, but the instance created depends only on the JSON
        /// discriminator, not on the requested objectType.
        /// </summary>
        public override bool CanConvert(Type objectType) { return typeof(Assembly).IsAssignableFrom(objectType); }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            // Loading the full object lets the discriminator be read whatever the field order, and
            // CreateReader later replays it for Populate.
            JObject jo = JObject.Load(reader);

            Assembly item;
            // The nullable cast turns a missing "kind" into null, which matches no case and falls
            // to the base Assembly. For example, a kind equal to (int)AssemblyKind.Class produces
            // a Class.
            switch ((int?)jo["kind"]) {
                case (int)AssemblyKind.Using: item = new Using(); break;
                case (int)AssemblyKind.Namespace: item = new Namespace(); break;
                case (int)AssemblyKind.Class: item = new Class(); break;
                case (int)AssemblyKind.Method: item = new Method(); break;
                case (int)AssemblyKind.Event: item = new Event(); break;
                case (int)AssemblyKind.Property: item = new Property(); break;
                case (int)AssemblyKind.Enum: item = new Enum(); break;
                case (int)AssemblyKind.Library: item = new Library(); break;
                case (int)AssemblyKind.EnumItem: item = new EnumItem(); break;

                default: item = new Assembly(); break;
            }
            // Populate copies the JSON members into the already-created instance, so the chosen
            // subclass keeps its own fields.
            serializer.Populate(jo.CreateReader(), item);
            return item;
        }

        /// <summary>
        /// Returning false makes Json.NET serialize these objects itself, so WriteJson is not
        /// called.
        /// </summary>
        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }
    }

    /// <summary>
    /// 自定义序列化/反序列化
    /// </summary> 
    public class AttributeConverter : JsonConverter {
        public override bool CanConvert(Type objectType) { return typeof(Att).IsAssignableFrom(objectType); }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            JObject jo = JObject.Load(reader);

            Att item;
            // Same scheme as the Assembly converter, keyed on "type" and the AttType values; a
            // missing or unknown value produces a plain Att.
            switch ((int?)jo["type"]) {
                case (int)AttType.Null: item = new Null(); break;
                case (int)AttType.Int: item = new Int(); break;
                case (int)AttType.Float: item = new Float(); break;
                case (int)AttType.String: item = new String(); break;
                case (int)AttType.Bool: item = new Bool(); break;
                case (int)AttType.Vector3: item = new Vec3(); break;
                case (int)AttType.Quaternion: item = new Qua(); break;
                case (int)AttType.Color: item = new Col(); break;
                case (int)AttType.List: item = new Lst(); break;
                case (int)AttType.Dictionary: item = new Dict(); break;
                case (int)AttType.Context: item = new Context(); break;
                case (int)AttType.Property: item = new Prop(); break;
                case (int)AttType.Class: item = new Cls(); break;
                case (int)AttType.Method: item = new Mthd(); break;
                case (int)AttType.Event: item = new Evnt(); break;
                case (int)AttType.Enum: item = new Enm(); break;
                case (int)AttType.Library: item = new Lib(); break;
                case (int)AttType.Array: item = new AttArray(); break;
                default: item = new Att(); break;
            }
            // The buffered object is replayed here because the original reader has already moved
            // past it.
            serializer.Populate(jo.CreateReader(), item);
             return item;
        }

        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }
    }
}

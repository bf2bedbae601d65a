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
        /// Any subtype of Assembly also routes through this converter, so a nested item is read by
        /// kind rather than by its declared type.
        /// </summary>
        public override bool CanConvert(Type objectType) { return typeof(Assembly).IsAssignableFrom(objectType); }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            JObject jo = JObject.Load(reader);

            Assembly item;
            // A missing or non-integer "kind" gives null and falls to the default, which builds a
            // plain Assembly instead of failing.
            switch ((int?)jo["kind"]) {
                case (int)Assembly.Type.Using: item = new Using(); break;
                case (int)Assembly.Type.Namespace: item = new Namespace(); break;
                case (int)Assembly.Type.Class: item = new Class(); break;
                case (int)Assembly.Type.Method: item = new Method(); break;
                case (int)Assembly.Type.Event: item = new Event(); break;
                case (int)Assembly.Type.Property: item = new Property(); break;
                case (int)Assembly.Type.Enum: item = new Enum(); break;
                case (int)Assembly.Type.Library: item = new Library(); break;
                case (int)Assembly.Type.EnumItem: item = new EnumItem(); break;

                default: item = new Assembly(); break;
            }
            // Populate fills the already chosen instance, so the concrete type comes from "kind"
            // and never from the requested objectType.
            serializer.Populate(jo.CreateReader(), item);
            return item;
        }

        /// <summary>
        /// Only reading is customised; returning false hands writing back to the default
        /// serializer, so WriteJson is never called.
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
            // Dispatch uses the "type" field; an absent or unknown value yields a plain Att with
            // the JSON still populated onto it.
            switch ((int?)jo["type"]) {
                case (int)CodeValueType.Null: item = new Null(); break;
                case (int)CodeValueType.Int: item = new Int(); break;
                case (int)CodeValueType.Float: item = new Float(); break;
                case (int)CodeValueType.String: item = new String(); break;
                case (int)CodeValueType.Bool: item = new Bool(); break;
                case (int)CodeValueType.Vector3: item = new Vec3(); break;
                case (int)CodeValueType.Quaternion: item = new Qua(); break;
                case (int)CodeValueType.Color: item = new Col(); break;
                case (int)CodeValueType.List: item = new Lst(); break;
                case (int)CodeValueType.Dictionary: item = new Dict(); break;
                case (int)CodeValueType.Object_Context: item = new Context(); break;
                case (int)CodeValueType.Object_Property: item = new Prop(); break;
                case (int)CodeValueType.Object_Class: item = new Cls(); break;
                case (int)CodeValueType.Object_Method: item = new Mthd(); break;
                case (int)CodeValueType.Object_Event: item = new Evnt(); break;
                case (int)CodeValueType.Object_Enum: item = new Enm(); break;
                case (int)CodeValueType.Object_Library: item = new Lib(); break;
                case (int)CodeValueType.Object_Array: item = new AttArray(); break;
                default: item = new Att(); break;
            }
            // The JObject is read again through its own reader because Load has already consumed
            // the original reader.
            serializer.Populate(jo.CreateReader(), item);
             return item;
        }

        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }
    }
}

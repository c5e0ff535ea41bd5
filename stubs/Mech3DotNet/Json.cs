// Replacement of Mech3DotNet.Json: the data types the readers return and the tuple converters: see README.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mech3DotNet.Json
{
    public enum TextureAlpha
    {
        None,
        Simple,
        Full,
    }

    public class TextureInfo
    {
        public TextureAlpha alpha;
    }

    public class TextureData
    {
        public TextureInfo info;
        public byte[] data;
    }

    public class InterpreterScript
    {
    }

    public class Motion<V3, V4>
    {
        public List<MotionPart<V3, V4>> parts;
    }

    public class MotionPart<V3, V4>
    {
        public string name;
        public List<MotionFrame<V3, V4>> frames;
    }

    public class MotionFrame<V3, V4>
    {
        public V3 translation;
        public V4 rotation;
    }

    // reads a JSON array [a, b, ...] as new type(a, b, ...)
    public class StructTupleConverter : JsonConverter
    {
        Type type;
        Type[] ctorArgTypes;

        public StructTupleConverter(Type type, params Type[] ctorArgTypes)
        {
            this.type = type;
            this.ctorArgTypes = ctorArgTypes;
        }

        public override bool CanConvert(Type objectType) { return objectType == type; }

        public override bool CanWrite { get { return false; } }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JArray a = JArray.Load(reader);
            object[] args = new object[ctorArgTypes.Length];
            for (int i = 0; i < args.Length; i++) args[i] = a[i].ToObject(ctorArgTypes[i], serializer);
            return type.GetConstructor(ctorArgTypes).Invoke(args);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
    }

    // reads a motion part [name, [frames...]]
    public class MotionPartConverter<V3, V4> : JsonConverter
    {
        public override bool CanConvert(Type objectType) { return objectType == typeof(MotionPart<V3, V4>); }

        public override bool CanWrite { get { return false; } }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JArray a = JArray.Load(reader);
            return new MotionPart<V3, V4> { name = (string)a[0], frames = a[1].ToObject<List<MotionFrame<V3, V4>>>(serializer) };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
    }
}

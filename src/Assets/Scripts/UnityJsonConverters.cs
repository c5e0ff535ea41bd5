/*
 * Before the first scene loads, registers JSON converters that write Unity vectors, quaternions
 * and colors as float tuples, plus one for motion parts, then installs the resulting serializer
 * settings globally.
 */
using UnityEngine;

using Newtonsoft.Json;

using Mech3DotNet;
using Mech3DotNet.Json;

public static class UnityJsonConverters {
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void SetupConverters() {
        var converters = Settings.GetDefaultConverters();
        converters.Add(new StructTupleConverter(typeof(Vector2), typeof(float), typeof(float)));
        converters.Add(new StructTupleConverter(typeof(Vector3), typeof(float), typeof(float), typeof(float)));
        converters.Add(new StructTupleConverter(typeof(Quaternion), typeof(float), typeof(float), typeof(float), typeof(float)));
        // Color maps to three floats, so alpha is not part of the tuple.
        converters.Add(new StructTupleConverter(typeof(Color), typeof(float), typeof(float), typeof(float)));
        converters.Add(new MotionPartConverter<Vector3, Quaternion>());

        Settings.Serialization = Settings.GetSerializerSettings(converters);

        Debug.Log("Unity JSON converters set up");
    }
}

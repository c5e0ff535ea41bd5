// A scratch Transform taken from and given back to the pool Main.reader.tOperators (leg IK, foot placement).
using UnityEngine;

public class TransformOperator
{
    public Transform tr;

    public static TransformOperator Get()
    {
        var pool = Main.reader.tOperators;
        if (pool.Count == 0) return new TransformOperator() { tr = new GameObject("TransformOperator").transform };
        TransformOperator op = pool.First.Value;
        pool.RemoveFirst();
        return op;
    }

    public void Release()
    {
        tr.SetParent(null);
        tr.localPosition = Vector3.zero;
        tr.localRotation = Quaternion.identity;
        tr.localScale = Vector3.one;
        Main.reader.tOperators.AddLast(this);
    }
}

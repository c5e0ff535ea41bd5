// Runs the started sequences of a world anim definition (AnimDef) every frame, on its top node.
using System.Collections.Generic;
using UnityEngine;

public class ZAnimDefInstance : MonoBehaviour
{
    public AnimDef def { get; set; }
    List<AnimDef.SeqDef> pending = new List<AnimDef.SeqDef>();

    public int numberOfPendingSequences
    {
        get { return pending.Count; }
    }

    /// <summary>
    /// A sequence is queued only once; adding it again while it is still pending does nothing.
    /// </summary>
    public void AddSequenceExecution(AnimDef.SeqDef seq)
    {
        if (!pending.Contains(seq))
        {
            pending.Add(seq);
        }
    }

    public void StopSequenceExecution(AnimDef.SeqDef seq)
    {
        pending.Remove(seq);
    }

    public void ReInitialize()
    {
        pending.Clear();
    }

    void Update()
    {
        // Loops over a copy and checks membership again, so Execute may stop or add sequences. One
        // stopped earlier in this frame is skipped, and one added now first runs next frame.
        foreach (AnimDef.SeqDef seq in pending.ToArray())
        {
            if (pending.Contains(seq))
            {
                seq.Execute();
            }
        }
    }
}

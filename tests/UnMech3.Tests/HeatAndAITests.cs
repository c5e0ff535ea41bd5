using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class HeatAndAITests
{
    [Fact]
    public void Scratch()
    {
        var o = new StringWriter();
        for (int rep = 0; rep < 8; rep++)
        {
        Main main = Game.Boot();
        main.DeleteWorld();
        PlayerLoop.RunFrame();
        UnityEngine.Random.InitState(rep + 1);
        main.LoadWorld();
        foreach (Mech m in main.mechs.Where(m => m != null)) m.weapons.Clear();
        PlayerLoop.Run(150);
        Mech[] ai = main.mechs.Where(m => m != null && m.controlMode == Mech.ControlMode.AI).ToArray();
        Mech ally = ai.First(m => m.iff == IFF.teams[0]);
        Mech nearAlly = ai.First(m => m.iff == IFF.teams[0] && m != ally);
        Mech enemy = ai.First(m => m.iff == IFF.teams[1]);
        foreach (Mech m in main.mechs.Where(m => m != null && m != ally && m != nearAlly && m != enemy)) m.Del();
        PlayerLoop.RunFrame();
        Vector3 at = ally.mNode.transform.position;
        nearAlly.mNode.TeleportToPosition(at + new Vector3(10, 0, 0));
        enemy.mNode.TeleportToPosition(at + new Vector3(0, 0, 70));
        foreach (Mech m in new[] { ally, nearAlly, enemy }) m.target = null;
        PlayerLoop.Run(5);
        o.WriteLine("rep " + rep + " ally=" + ally.chassis + " tgt ok=" + (ally.targetMech == enemy) + "," + (nearAlly.targetMech == enemy) + " enemy tgt=" + (enemy.targetMech == null ? "-" : enemy.targetMech == ally ? "ally" : "near"));
        float before = Vector3.Distance(ally.mNode.transform.position, enemy.mNode.transform.position);
        float closest = before;
        for (int i = 0; i < 400; i++)
        {
            PlayerLoop.RunFrame();
            closest = Mathf.Min(closest, Vector3.Distance(ally.mNode.transform.position, enemy.mNode.transform.position));
            if (i % 25 == 0)
            {
                foreach (Mech m in new[] { ally, nearAlly, enemy })
                    o.Write(" " + (m.power ? "" : "OFF") + m.state.ToString()[0] + " h" + m.heat.ToString("0") + " s" + m.mNode.speed.ToString("0") + " ts" + m.mNode.speedTarget.ToString("0") + " |");
                o.WriteLine(" d=" + Vector3.Distance(ally.mNode.transform.position, enemy.mNode.transform.position).ToString("0.0"));
            }
        }
        o.WriteLine("before " + before + " closest " + closest + (closest < before - 20 ? " PASS" : " FAIL"));
        }
        File.WriteAllText("/tmp/hC/scratch.txt", o.ToString());
    }
}

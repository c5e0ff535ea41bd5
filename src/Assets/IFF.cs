// Faction (identify friend or foe): the teams mechs belong to and who is at war with whom.
using System.Collections.Generic;

public class IFF
{
    public enum TeamType
    {
        Mercenary,
        Clan,
        InnerSphere
    }

    public enum Belligerance
    {
        Neutral,
        Enemy,
        Allied
    }

    /// <summary>
    /// A registry keyed by id. Each constructor takes the current count as its id, so teams get ids
    /// 0, 1, 2 in creation order.
    /// </summary>
    public static Dictionary<int, IFF> teams = new Dictionary<int, IFF>();

    public int id;
    public TeamType teamType;
    Dictionary<IFF, Belligerance> relations = new Dictionary<IFF, Belligerance>();

    /// <summary>
    /// The name and nick arguments are not stored.
    /// </summary>
    public IFF(string name, string nick, TeamType teamType)
    {
        this.teamType = teamType;
        id = teams.Count;
        teams[id] = this;
    }

    public void SetBelligerance(IFF other, Belligerance belligerance)
    {
        relations[other] = belligerance;
    }

    public bool IsEnemy(IFF other)
    {
        Belligerance b;
        // A one-sided declaration is enough. If A marks B Enemy and B marks A Allied, both
        // A.IsEnemy(B) and B.IsEnemy(A) are true.
        return (relations.TryGetValue(other, out b) && b == Belligerance.Enemy) || (other.relations.TryGetValue(this, out b) && b == Belligerance.Enemy);
    }
}

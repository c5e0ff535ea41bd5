/*
 * A serializable pair of ints, total and damage; the constructor sets both through Set.
 */
using System;

[Serializable]
public class IntergerPair
{
    public int total;
    public int damage;

    public IntergerPair(int total, int damage)
    {
        Set(total, damage);
    }

    public void Set(int total, int damage)
    {
        this.total = total;
        this.damage = damage;
    }
}

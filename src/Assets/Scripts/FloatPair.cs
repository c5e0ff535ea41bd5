/*
 * A serializable pair of floats, total and damage; the constructor sets both through Set.
 */
using System;

[Serializable]
public class FloatPair
{
    public float total;
    public float damage;

    public FloatPair(float total, float damage)
    {
        Set(total, damage);
    }

    public void Set(float total, float damage)
    {
        this.total = total;
        this.damage = damage;
    }
}

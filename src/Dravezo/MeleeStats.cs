/*
 * Holds base and current attack and defence for melee; the copy constructor copies all four values
 * so the copy can change without touching the original.
 */
using System;

namespace Solnevex.Dravezo
{
    [Serializable]
    public class MeleeStats
    {
        public MeleeStats() { }
        public MeleeStats(MeleeStats original)
        {
            BaseAttack = original.BaseAttack;
            BaseDefence = original.BaseDefence;
            Attack = original.Attack;
            Defence = original.Defence;
        }

        public int BaseAttack { get; set; }
        public int BaseDefence { get; set; }

        public int Attack { get; set; }
        public int Defence { get; set; }
    }
}

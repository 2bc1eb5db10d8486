/*
 * Holds current and maximum health as a serializable value type, copied whenever it is assigned.
 */
using System;

namespace Solnevex.Dravezo
{
    [Serializable]
    public struct GeneralStats
    {
        public int Health;
        public int MaxHealth;

        public GeneralStats(GeneralStats original)
            : this()
        {
            MaxHealth = original.MaxHealth;
            Health = original.Health;
        }

    }
}

/*
 * Describes a creature on a map with its identifier, type, sprite, position, health and melee
 * stats; each new instance gets its own MeleeStats object.
 */
using System;

namespace Solnevex.Dravezo
{
    [Serializable]
    public class Mobile
    {
        /// <summary>
        /// A public field, not a property, so Health can be changed in place without copying the
        /// struct.
        /// </summary>
        public GeneralStats GeneralStats;
        public ulong Identifier { get; set; }
        private MobileType type;
        public MobileType Type { get { return type; } set { type = value; } }
        private ulong sprite;
        public ulong Sprite { get { return sprite; } set { sprite = value; } }
        private Vector3 position;
        public Vector3 Position { get { return position; } set { position = value; } }
        
        private MeleeStats meleeStats = new MeleeStats();
        public MeleeStats MeleeStats { get { return meleeStats; } set { meleeStats = value; } }
        public bool InCombat { get; set; }

        public Mobile() { }
    }
}

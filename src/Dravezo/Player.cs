/*
 * Holds the serializable player state: name, sprite, position, current map key, a stack of map
 * transitions, health, melee stats, inventory and equipped weapon and armour. FileManager writes
 * and reads this object whole, so every field type must pass its binder.
 */
using System;
using System.Collections.Generic;

namespace Solnevex.Dravezo
{
    [Serializable]
    public class Player
    {
        /// <summary>
        /// A field so the constructor can set MaxHealth and Health directly; a struct property
        /// would hand out a copy.
        /// </summary>
        public GeneralStats GeneralStats;

        private Stack<MapTransition> mapLayers = new Stack<MapTransition>();
        private MeleeStats meleeStats = new MeleeStats();
        private List<InventoryRecord> inventory = new List<InventoryRecord>();

        private ItemType weapon = ItemType.Invalid;
        private ItemType armour = ItemType.Invalid;

        private Vector3 position;
        private ulong spriteId;
        
        /// <summary>
        /// New players start with 4 of 4 health and every melee value at 1; weapon and armour start
        /// as ItemType.Invalid.
        /// </summary>
        public Player(string name, ulong spriteId, Vector3 position, MapKey map)
        {
            Name = name;
            this.spriteId = spriteId;
            this.position = position;
            this.Map = map;
            GeneralStats.MaxHealth = 4;
            GeneralStats.Health = GeneralStats.MaxHealth;
            meleeStats.BaseAttack = 1;
            meleeStats.BaseDefence = 1;
            meleeStats.Attack = 1;
            meleeStats.Defence = 1;
        }

        public string Name {get;set;}

        public Vector3 Position {
            get { return position; }
            set { position = value; }
        }

        public ulong Sprite {
            get { return spriteId; }
            set { spriteId = value; }
        }

        public MeleeStats MeleeStats { get { return meleeStats; } }
        
        public ItemType Weapon { get { return weapon; } set { weapon = value; } }
        public ItemType Armour { get { return armour; } set { armour = value; } }

        public List<InventoryRecord> Inventory { get { return inventory; } set { inventory = value; } }
        public MapKey Map { get; set; }
        public Stack<MapTransition> MapLayers { get { return mapLayers; } set { mapLayers = value; } }

    }
}

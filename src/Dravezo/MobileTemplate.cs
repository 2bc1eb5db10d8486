/*
 * Describes a creature kind with its name, sprite, stats and loot entries that pair an item type
 * with a chance byte.
 */
using System.Collections.Generic;

namespace Solnevex.Dravezo
{
    public class LootRecord
    {
        public ItemType Item { get; set; }
        public byte Chance { get; set; }
    }

    public class MobileTemplate
    {
        public string Name { get; set; }
        public ulong Sprite { get; set; }
        /// <summary>
        /// A struct property returns a copy, so change it by assigning a whole GeneralStats value.
        /// </summary>
        public GeneralStats GeneralStats { get; set; }
        public MeleeStats MeleeStats { get; set; }

        private List<LootRecord> loot = new List<LootRecord>();
        public List<LootRecord> Loot { get { return loot; } }

    }
}

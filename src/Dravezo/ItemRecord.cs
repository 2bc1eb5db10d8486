/*
 * Places one item, with an identifier and item type, at a world position.
 */
using System;

namespace Solnevex.Dravezo
{
    [Serializable]
    public class ItemRecord
    {
        public ulong Identifier { get; set; }
        public Vector3 Position { get; set; }
        public ItemType Item { get; set; }
    }
}

/*
 * Describes an item's name, weapon and armour flags, attack and defence values and stackability;
 * the copy constructor copies all six properties so a duplicate can be edited separately.
 */
using System;

namespace Solnevex.Dravezo
{
    [Serializable]
    public class ItemTemplate
    {

        public ItemTemplate() { }
        public ItemTemplate(ItemTemplate original)
        {
            Name = original.Name;
            IsArmour = original.IsArmour;
            IsWeapon = original.IsWeapon;
            Attack = original.Attack;
            Defence = original.Defence;
            IsStackable = original.IsStackable;
        }

        public string Name { get; set; }
        public bool IsWeapon { get; set; }
        public bool IsArmour { get; set; }
        public int Attack { get; set; }
        public int Defence { get; set; }
        public bool IsStackable { get; set; }

    }
}

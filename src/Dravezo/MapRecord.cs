/*
 * MapKey names a map by its type and generation seed, and MapTransition links a stair position to
 * the map it leads to.
 */
using System;

namespace Solnevex.Dravezo
{
    [Serializable]
    public struct MapKey
    {
        public MapType Type;
        public uint Seed;

        public MapKey(MapType type, uint seed)
        {
            Type = type;
            Seed = seed;
        }
    }

    [Serializable]
    public class MapTransition
    {
        public Vector3 Position { get; set; }
        public MapKey Map { get; set; }
    }
    
}

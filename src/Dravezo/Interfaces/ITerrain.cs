/*
 * Terrain contract exposing a tile grid, which Wilderness implements for generated maps.
 */
namespace Solnevex.Dravezo.Interfaces
{

    public interface ITerrain
    {
        /// <summary>
        /// Indexed [row, column]; Wilderness fills it as [z, x] with size rows.
        /// </summary>
        MapTile[,] Landscape { get; }
    }
}

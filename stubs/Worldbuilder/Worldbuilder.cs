// Stand-in for the Worldbuilder mod: a preset's saved terrain and the restore that the mod hooks.
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Worldbuilder
{
    public class WorldPreset
    {
        public bool saveTerrain;
        public List<BiomeDef> tileBiomes = new List<BiomeDef>();
    }

    public static class World_FinalizeInit_Patch
    {
        public static void RestoreWorld(WorldPreset preset)
        {
            if (!preset.saveTerrain) return;
            var grid = Find.WorldGrid;
            for (int i = 0; i < grid.TilesCount; i++)
                grid[i].biome = preset.tileBiomes[i];
        }
    }
}

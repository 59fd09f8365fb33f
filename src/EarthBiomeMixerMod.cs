/*
 * After Worldbuilder restores the world, a Harmony postfix walks every world tile. It swaps the
 * tile's saved biome for a non-vanilla biome from a non-official content pack when that biome's
 * worker scores the tile clearly higher. Mod biomes are gathered once from the def database and
 * cached, and each tile's biome field is read and written through reflection. A replaced tile also
 * loses its mutators. If any tile changed, the world surface's raw tile data is rebuilt through a
 * reflected call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Worldbuilder;

namespace EarthBiomeMixer
{
    /// <summary>
    /// EarthBiomeMixer: 在 Worldbuilder 恢复地球地形之后，把 mod biome 混入地球。
    ///
    /// Worldbuilder 的导入只恢复保存的 biome，mod biome 因此从未出现在地球上。
    ///
    /// 本 mod 在 RestoreWorld 之后运行，用每个 mod biome 的 BiomeWorker.GetScore()
    /// 与当前 biome 的分数比较，在 mod biome 明显更适合的 tile 上替换 biome。
    /// </summary>
    [StaticConstructorOnStartup]
    public static class EarthBiomeMixerMod
    {
        static EarthBiomeMixerMod()
        {
            // PatchAll applies every HarmonyPatch class in this assembly, including the postfix on
            // RestoreWorld below.
            new Harmony("custom.earth.biomemixer").PatchAll();
        }
    }

    [HarmonyPatch(typeof(Worldbuilder.World_FinalizeInit_Patch), "RestoreWorld")]
    public static class Patch_MixModBiomes
    {
        /// <summary>
        /// Tiles already holding one of these biomes are never considered for replacement.
        /// </summary>
        private static readonly HashSet<string> WaterBiomeDefNames = new HashSet<string>
        {
            "Ocean", "Lake", "SeaIce",
        };

        /// <summary>
        /// These names are excluded from the mod-biome list even when their def comes from a
        /// non-official content pack.
        /// </summary>
        private static readonly HashSet<string> VanillaBiomeDefNames = new HashSet<string>
        {
            "Ocean", "Lake", "SeaIce", "IceSheet", "GlacialPlain", "Tundra",
            "BorealForest", "ColdBog", "TemperateForest", "TemperateSwamp",
            "Grasslands", "TropicalRainforest", "TropicalSwamp", "AridShrubland",
            "Desert", "ExtremeDesert", "Scarlands", "LavaField",
        };

        // 缓存 mod biomes 列表
        private static List<BiomeDef> _modBiomes;
        /// <summary>
        /// Looked up lazily on first use and then reused for every tile.
        /// </summary>
        private static FieldInfo _tileBiomeField;
        private static FieldInfo _tileMutatorsField;
        private static MethodInfo _tilesToRawData;

        private static FieldInfo GetBiomeField()
        {
            if (_tileBiomeField == null)
                _tileBiomeField = AccessTools.Field(typeof(Tile), "biome");
            return _tileBiomeField;
        }

        private static BiomeDef GetBiome(Tile tile)
        {
            return (BiomeDef)GetBiomeField().GetValue(tile);
        }

        private static void SetBiome(Tile tile, BiomeDef biome)
        {
            GetBiomeField().SetValue(tile, biome);
        }

        /// <summary>
        /// Strips the tile's existing mutators after its biome is replaced, so the old biome's
        /// mutators do not carry over. Any exception is swallowed, so a failure leaves the new
        /// biome in place with the old mutators still attached.
        /// </summary>
        private static void ClearMutators(Tile tile)
        {
            try
            {
                var mutProp = AccessTools.Property(typeof(Tile), "Mutators");
                if (mutProp == null) return;

                var mutList = mutProp.GetValue(tile) as IList;
                if (mutList == null || mutList.Count == 0) return;

                // 使用 RemoveMutator 方法
                var removeMethod = AccessTools.Method(typeof(Tile), "RemoveMutator");
                if (removeMethod != null)
                {
                    // The list is copied first, because RemoveMutator may change the list being
                    // enumerated, and enumerating a changed list would throw.
                    var items = new List<object>();
                    foreach (var item in mutList)
                        items.Add(item);
                    foreach (var item in items)
                        removeMethod.Invoke(tile, new object[] { item });
                }
                else
                {
                    // This fallback runs only when no RemoveMutator method exists, and it empties
                    // the list returned by the property directly.
                    mutList.Clear();
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// The list is built on the first call and reused afterwards. A biome qualifies only when
        /// its defName is not in the vanilla set and its content pack exists and is not official,
        /// so defs with no pack are left out.
        /// </summary>
        private static List<BiomeDef> GetModBiomes()
        {
            if (_modBiomes == null)
            {
                _modBiomes = new List<BiomeDef>();
                foreach (var def in DefDatabase<BiomeDef>.AllDefsListForReading)
                {
                    if (!VanillaBiomeDefNames.Contains(def.defName))
                    {
                        // 检查是否是 mod biome（不是 Core 的）
                        if (def.modContentPack != null && !def.modContentPack.IsOfficialMod)
                            _modBiomes.Add(def);
                    }
                }
            }
            return _modBiomes;
        }

        /// <summary>
        /// Harmony fills __instance and preset by matching parameter names of the patched method.
        /// The mixing runs only for presets that saved terrain.
        /// </summary>
        public static void Postfix(World __instance, WorldPreset preset)
        {
            if (preset == null || !preset.saveTerrain) return;

            var modBiomes = GetModBiomes();
            if (modBiomes.Count == 0)
            {
                Log.Message("[EarthBiomeMixer] No mod biomes found, skipping.");
                return;
            }

            Log.Message($"[EarthBiomeMixer] Found {modBiomes.Count} mod biomes: {string.Join(", ", modBiomes.Select(b => b.defName))}");

            // 对每个 tile，用每个 mod biome 的 worker score 与当前 biome 比较
            var grid = Find.WorldGrid;
            int replaced = 0;

            for (int i = 0; i < grid.TilesCount; i++)
            {
                var tile = grid[i];
                if (tile == null) continue;

                var biome = GetBiome(tile);
                if (biome == null) continue;

                // 跳过水生物群系
                if (WaterBiomeDefNames.Contains(biome.defName)) continue;
                // Also skips tiles flagged as water-covered, even when their biome name is not in
                // the water set.
                if (tile.WaterCovered) continue;

                // 计算当前 biome 的 score（作为基准）
                float vanillaScore;
                try
                {
                    // If the current biome's worker throws, the whole tile is skipped and its
                    // biome stays unchanged.
                    vanillaScore = biome.Worker.GetScore(biome, tile, (PlanetTile)i);
                }
                catch { continue; }

                // 计算每个 mod biome 的 score
                BiomeDef bestMod = null;
                // The best score starts at the current biome's score, so a mod biome must beat it.
                // A mod worker that throws only drops that one candidate.
                float bestModScore = vanillaScore;

                foreach (var mod in modBiomes)
                {
                    if (mod.Worker == null) continue;
                    try
                    {
                        float modScore = mod.Worker.GetScore(mod, tile, (PlanetTile)i);
                        // On a tie the earlier mod biome in list order is kept.
                        if (modScore > 0 && modScore > bestModScore)
                        {
                            bestModScore = modScore;
                            bestMod = mod;
                        }
                    }
                    catch { }
                }

                // With a current score of 10, a best mod score of 14 is not replaced because it is
                // not above 15, while 16 replaces. With a current score of -5, any positive mod
                // score wins and replaces, because the first condition already holds.
                if (bestMod != null)
                {
                    // 当前 biome 的 score 不大于 0（不适合），或 mod biome 的 score 比它高 50% 以上时替换
                    if (vanillaScore <= 0f || bestModScore > vanillaScore * 1.5f)
                    {
                        SetBiome(tile, bestMod);
                        ClearMutators(tile);
                        replaced++;
                    }
                }
            }

            if (replaced > 0)
            {
                // 刷新 surface
                var surface = Find.WorldGrid.Surface;
                try
                {
                    // SurfaceLayer 有内部缓存 TilesToRawData()，需要刷新
                    if (_tilesToRawData == null)
                    {
                        // The method is looked up once by name on the surface's runtime type,
                        // cached, and invoked with no arguments. A missing method or an exception
                        // is ignored, and only the log line below still runs.
                        _tilesToRawData = AccessTools.Method(surface.GetType(), "TilesToRawData");
                    }
                    _tilesToRawData?.Invoke(surface, null);
                }
                catch { }

                Log.Message($"[EarthBiomeMixer] Replaced {replaced} tiles with mod biomes.");
            }
            else
            {
                Log.Message("[EarthBiomeMixer] No tiles replaced.");
            }
        }
    }
}

/*
 * Tests the EarthBiomeMixer mod by building small worlds through the static Find and DefDatabase
 * and calling World_FinalizeInit_Patch.RestoreWorld. Each test then checks the tile biomes, the
 * mutators, the raw biome array and the console log. The static constructor registers every biome
 * and runs the startup constructors once, so all tests share one def database and one patched
 * method.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Worldbuilder;
using Xunit;

public class TemperatureWorker : BiomeWorker
{
    /// <summary>
    /// A NaN temperature makes this worker throw, letting a test check that a failing score leaves
    /// its tile unchanged while the restore still finishes and logs.
    /// </summary>
    public override float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile) =>
        float.IsNaN(tile.temperature) ? throw new InvalidOperationException() : tile.temperature;
}

public class RainfallWorker : BiomeWorker
{
    public override float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile) => tile.rainfall;
}

public class EverywhereWorker : BiomeWorker
{
    /// <summary>
    /// Only OfficialExtra and Desert use this worker; at 1000 on every tile they would outscore
    /// anything, yet no expected result contains them.
    /// </summary>
    public override float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile) => 1000f;
}

public class MixerTests
{
    static readonly BiomeDef Forest = Biome("TemperateForest", true, typeof(TemperatureWorker));
    static readonly BiomeDef Ocean = Biome("Ocean", true, typeof(TemperatureWorker));
    static readonly BiomeDef Meadow = Biome("ModMeadow", false, typeof(RainfallWorker));

    /// <summary>
    /// Forest, Ocean and Meadow were already registered by the static field initializers. The extra
    /// defs are added before CallAll, and the assembly is loaded first because CallAll only scans
    /// loaded assemblies.
    /// </summary>
    static MixerTests()
    {
        Biome("OfficialExtra", true, typeof(EverywhereWorker));
        Biome("Desert", false, typeof(EverywhereWorker));
        Assembly.Load("EarthBiomeMixer");
        StaticConstructorOnStartupUtility.CallAll();
    }

    static BiomeDef Biome(string name, bool official, Type worker)
    {
        var def = new BiomeDef { defName = name, modContentPack = new ModContentPack(official), workerClass = worker };
        DefDatabase<BiomeDef>.Add(def);
        return def;
    }

    /// <summary>
    /// Replaces the global world with one tile per tuple and gives tile 0 a mutator. It then
    /// redirects the console, which Log.Message writes to here, into a StringWriter and returns
    /// whatever RestoreWorld printed.
    /// </summary>
    static string Restore(bool saveTerrain, params (BiomeDef biome, float elevation, float temperature, float rainfall)[] tiles)
    {
        Find.World = new World { grid = new WorldGrid(tiles.Select(t => new Tile { biome = t.biome, elevation = t.elevation, temperature = t.temperature, rainfall = t.rainfall }).ToList()) };
        Find.WorldGrid[0].Mutators.Add(new TileMutatorDef());
        var log = new StringWriter();
        Console.SetOut(log);
        World_FinalizeInit_Patch.RestoreWorld(new WorldPreset { saveTerrain = saveTerrain, tileBiomes = tiles.Select(t => t.biome).ToList() });
        return log.ToString();
    }

    /// <summary>
    /// Reads biomes from the Tile objects through the grid indexer, not from the raw tileBiome
    /// array.
    /// </summary>
    static BiomeDef[] Biomes() => Enumerable.Range(0, Find.WorldGrid.TilesCount).Select(i => Find.WorldGrid[i].biome).ToArray();

    [Fact]
    public void StartUpPatchesRestoreWorld()
    {
        // After CallAll in the static constructor, RestoreWorld must carry a Harmony postfix owned
        // by custom.earth.biomemixer.
        var patches = Harmony.GetPatchInfo(typeof(World_FinalizeInit_Patch).GetMethod("RestoreWorld"));
        Assert.Contains(patches.Postfixes, p => p.owner == "custom.earth.biomemixer");
    }

    [Fact]
    public void ModBiomeReplacesTilesItClearlySuitsBetter()
    {
        // Official biomes score by temperature and Meadow by rainfall. Tiles 0 (0 vs 5) and 2 (10
        // vs 16) switch, but tile 1 (10 vs 14) does not. Tile 3 matches tile 0 but has elevation
        // 0, tile 4 is Ocean, tile 5 scores -5 vs -1, and tile 6 makes TemperatureWorker throw.
        var log = Restore(true, (Forest, 1, 0, 5), (Forest, 1, 10, 14), (Forest, 1, 10, 16), (Forest, 0, 0, 5),
            (Ocean, 1, 0, 5), (Forest, 1, -5, -1), (Forest, 1, float.NaN, 5));
        Assert.Equal(new[] { Meadow, Forest, Meadow, Forest, Ocean, Forest, Forest }, Biomes());
        Assert.Empty(Find.WorldGrid[0].Mutators);
        // tileBiome is filled only by TilesToRawData, so this checks that the raw array follows
        // the new biome too.
        Assert.Same(Meadow, Find.WorldGrid.Surface.tileBiome[2]);
        // Only ModMeadow is counted as a mod biome, even though Desert also comes from a
        // non-official pack.
        Assert.Contains("Found 1 mod biomes: ModMeadow", log);
        Assert.Contains("Replaced 2 tiles with mod biomes.", log);
    }

    [Fact]
    public void NothingWinsIsLogged()
    {
        // This single tile (10 C, 14 mm) is the case that did not switch above, so tile 0 keeps
        // its mutator.
        Assert.Contains("No tiles replaced.", Restore(true, (Forest, 1, 10, 14)));
        Assert.Single(Find.WorldGrid[0].Mutators);
    }

    [Fact]
    public void PresetWithoutSavedTerrainChangesNothing()
    {
        // With saveTerrain false nothing is logged at all, not even the count of mod biomes.
        Assert.Equal("", Restore(false, (Forest, 1, 0, 5)));
        Assert.Equal(new[] { Forest }, Biomes());
    }
}

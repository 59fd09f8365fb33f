/*
 * Builds a five-tile world from three official biomes and two biomes of a non-official pack. It
 * then loads the EarthBiomeMixer assembly, runs its startup constructors and restores the world
 * from a preset that saves terrain. Finally it prints each tile's biome, climate and mutator
 * count. The worker classes at the end give the score each biome assigns to a tile.
 */
using System;
using System.Linq;
using System.Reflection;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Worldbuilder;

// Forest, Desert and Ocean belong to the official pack, while Savanna and CloudForest come from
// the non-official otherMod.
var core = new ModContentPack(true);
var otherMod = new ModContentPack(false);
var forest = Biome("TemperateForest", core, typeof(ForestWorker));
var desert = Biome("Desert", core, typeof(DesertWorker));
// Ocean reuses ForestWorker, and its tile sits at elevation -500, so that tile's WaterCovered is
// true.
var ocean = Biome("Ocean", core, typeof(ForestWorker));
Biome("Savanna", otherMod, typeof(SavannaWorker));
Biome("CloudForest", otherMod, typeof(CloudForestWorker));

var tiles = new[]
{
    new Tile { biome = forest, elevation = 200, temperature = 12, rainfall = 900 },
    new Tile { biome = forest, elevation = 300, temperature = 24, rainfall = 2600 },
    new Tile { biome = desert, elevation = 100, temperature = 27, rainfall = 700 },
    new Tile { biome = desert, elevation = 150, temperature = 30, rainfall = 100 },
    new Tile { biome = ocean, elevation = -500, temperature = 26, rainfall = 1200 },
};
// Tile 1 carries a mutator so the output shows whether it is kept; in the tests a tile that gets a
// mod biome loses its mutators.
tiles[1].Mutators.Add(new TileMutatorDef { defName = "Valley" });
Find.World = new World { grid = new WorldGrid(tiles.ToList()) };
var preset = new WorldPreset { saveTerrain = true, tileBiomes = tiles.Select(t => t.biome).ToList() };

// The assembly is loaded by name because CallAll only scans assemblies already in the AppDomain.
Assembly.Load("EarthBiomeMixer");
StaticConstructorOnStartupUtility.CallAll();
World_FinalizeInit_Patch.RestoreWorld(preset);

for (int i = 0; i < tiles.Length; i++)
    Console.WriteLine($"tile {i}: {tiles[i].biome.defName} ({tiles[i].temperature} C, {tiles[i].rainfall} mm, mutators: {tiles[i].Mutators.Count})");

static BiomeDef Biome(string name, ModContentPack pack, Type worker)
{
    var def = new BiomeDef { defName = name, modContentPack = pack, workerClass = worker };
    DefDatabase<BiomeDef>.Add(def);
    return def;
}

class ForestWorker : BiomeWorker
{
    /// <summary>
    /// Tile 0 (12 C, 900 mm) scores 15 + 5 - 0 = 20, and tile 1 (24 C, 2600 mm) scores about 15 +
    /// 14.44 - 12 = 17.44; rainfall is a float, so the division is not truncated.
    /// </summary>
    public override float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile) => 15 + tile.rainfall / 180 - Math.Abs(tile.temperature - 12);
}

class DesertWorker : BiomeWorker
{
    /// <summary>
    /// Only tiles under 600 mm score: tile 3 (100 mm) gives 7.5 + 500/100 = 12.5, and tile 2 (700
    /// mm) gives 0.
    /// </summary>
    public override float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile) => tile.rainfall < 600 ? 7.5f + (600 - tile.rainfall) / 100 : 0;
}

class SavannaWorker : BiomeWorker
{
    /// <summary>
    /// A flat 16 goes to warm, moderately wet tiles: tile 2 (27 C, 700 mm) and tile 4 (26 C, 1200
    /// mm) qualify, while tile 1 fails on its 2600 mm.
    /// </summary>
    public override float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile) => tile.temperature > 20 && tile.rainfall > 400 && tile.rainfall < 1500 ? 16 : 0;
}

class CloudForestWorker : BiomeWorker
{
    /// <summary>
    /// Tile 1 (24 C, 2600 mm) scores 2600/80 = 32.5, well above its forest score of about 17.44.
    /// </summary>
    public override float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile) => tile.temperature > 18 && tile.rainfall > 2000 ? tile.rainfall / 80 : 0;
}

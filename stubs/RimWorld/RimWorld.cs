// Stand-in for the game's assembly: only what the mod, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class StaticConstructorOnStartupUtility
    {
        public static void CallAll()
        {
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()))
                if (type.IsDefined(typeof(StaticConstructorOnStartup), false))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }

    public class Def
    {
        public string defName;
        public ModContentPack modContentPack;
    }

    public class ModContentPack
    {
        public ModContentPack(bool isOfficialMod) { IsOfficialMod = isOfficialMod; }
        public bool IsOfficialMod { get; }
    }

    public static class DefDatabase<T> where T : Def
    {
        public static List<T> AllDefsListForReading { get; } = new List<T>();
        public static void Add(T def) => AllDefsListForReading.Add(def);
    }

    public static class Log
    {
        /// <summary>
        /// This stub prints to the console, which the tests capture with Console.SetOut, whereas
        /// the game's Log.Message records the text in its own debug log.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
    }

    public static class Find
    {
        public static World World { get; set; }
        public static WorldGrid WorldGrid => World.grid;
    }
}

namespace RimWorld
{
    public class BiomeDef : Def
    {
        public Type workerClass;
        private BiomeWorker worker;
        public BiomeWorker Worker => worker ?? (workerClass == null ? null : worker = (BiomeWorker)Activator.CreateInstance(workerClass));
    }

    public abstract class BiomeWorker
    {
        public abstract float GetScore(BiomeDef biome, Tile tile, PlanetTile planetTile);
    }

    public class TileMutatorDef : Def { }
}

namespace RimWorld.Planet
{
    public class World
    {
        public WorldGrid grid;
    }

    public class WorldGrid
    {
        public WorldGrid(List<Tile> tiles) { Surface = new SurfaceLayer(tiles); }
        public SurfaceLayer Surface { get; }
        public int TilesCount => Surface.Tiles.Count;
        public Tile this[int tileId] => Surface.Tiles[tileId];
    }

    public class SurfaceLayer
    {
        public readonly List<Tile> Tiles;
        public BiomeDef[] tileBiome;
        public SurfaceLayer(List<Tile> tiles) { Tiles = tiles; TilesToRawData(); }
        public void TilesToRawData() => tileBiome = Tiles.Select(t => t.biome).ToArray();
    }

    public class Tile
    {
        public BiomeDef biome;
        public float elevation, temperature, rainfall;
        public bool WaterCovered => elevation <= 0f;
        public List<TileMutatorDef> Mutators { get; } = new List<TileMutatorDef>();
        public void RemoveMutator(TileMutatorDef mutator) => Mutators.Remove(mutator);
    }

    public struct PlanetTile
    {
        public int tileId;
        public static explicit operator PlanetTile(int tileId) => new PlanetTile { tileId = tileId };
    }
}

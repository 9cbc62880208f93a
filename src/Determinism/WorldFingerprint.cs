using System;
using System.Collections.Generic;
using System.Globalization;
using DailySeeds.Core;

namespace DailySeeds.Determinism
{
    /// <summary>Hashes of the current world: blocks, fluid and entities (16 hex digits each).</summary>
    internal static class WorldFingerprint
    {
        public static string HashBlocks(WorldGeneration world) => Hash(world?.blocks);

        public static string HashFluid() => Hash(FluidSim.fluid);

        /// <summary>FNV-1a over the grid's size and raw cell bytes; "none" without a grid.</summary>
        static string Hash(Array grid)
        {
            if (grid == null || grid.Rank != 2) return "none";
            var bytes = new byte[Buffer.ByteLength(grid)];
            Buffer.BlockCopy(grid, 0, bytes, 0, bytes.Length);
            ulong hash = SeedMath.Fnv1a64(grid.GetLength(0) + "x" + grid.GetLength(1));
            return SeedMath.Fnv1a64(bytes, hash).ToHex();
        }

        /// <summary>"kind x,y variant" (and the object name when asked) of each live entity, sorted.</summary>
        public static List<string> Entities(bool withNames = false)
        {
            var lines = new List<string>();
            foreach (var e in Entity.all)
                if (e != null)
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1},{2} {3}", e.kind, e.cell.x, e.cell.y, e.variant) +
                              (withNames ? " " + e.gameObject.name : ""));
            lines.Sort(StringComparer.Ordinal);
            return lines;
        }

        /// <summary>The live entities' object names, sorted.</summary>
        public static List<string> EntityNames()
        {
            var names = new List<string>();
            foreach (var e in Entity.all)
                if (e != null) names.Add(e.gameObject.name);
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        public static string HashLines(List<string> lines) => SeedMath.Fnv1a64(string.Join("\n", lines)).ToHex();
    }
}

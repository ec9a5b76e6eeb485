/*
 * Picks a random entity within range of a point by sorting the live entity ids of one pool into
 * 64-unit cubic cells. Select indexes ids from 1 up to the cursor as it grows. It rebuilds the
 * index when the pool changes or the cursor shrinks. Refresh moves a single id to its new cell, or
 * drops it, after the entity moves or is freed. A lock on the cell map serializes both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TitanWorlds.GameIntegration;

internal sealed class LancerFacilityIndex
{
    private const int CellSize = 64;
    private readonly Dictionary<(int X, int Y, int Z), List<int>> cells = new Dictionary<(int X, int Y, int Z), List<int>>();
    private readonly Dictionary<int, (int X, int Y, int Z)> locations = new Dictionary<int, (int X, int Y, int Z)>();
    private readonly List<int> nearby = new List<int>();
    private EntityData[] indexedPool;
    private int indexedEnd;
    /// <summary>
    /// Floor keeps negative coordinates correct: -1 maps to cell -1, 63.9 to cell 0 and 64 to cell
    /// 1.
    /// </summary>
    private static int Cell(double coordinate) =>
        (int)Math.Floor(coordinate / CellSize);

    internal int Select(EntityData[] pool, int cursor, Vector3 center,
        float range, bool requireWeaponTarget, ref int seed)
    {
        if (pool == null) return 0;
        lock (cells)
        {
        // Slot 0 is never indexed, so a cursor of 0 or 1 leaves the index empty. Free slots, whose
        // id differs from their index, are skipped.
        var exclusiveEnd = Math.Max(1, Math.Min(cursor, pool.Length));
        // A shorter cursor than last time means the pool was reset, so the index is rebuilt from
        // scratch.
        if (indexedPool != pool || exclusiveEnd < indexedEnd)
        {
            cells.Clear(); locations.Clear(); indexedPool = pool; indexedEnd = 1;
        }
        // Extend the index as the cursor grows.
        for (var index = indexedEnd; index < exclusiveEnd; index++)
            if (pool[index].id == index) Place(index, pool[index].pos);
        indexedEnd = exclusiveEnd;
        nearby.Clear();
        // The cell bounds are widened by a millionth of the range so rounding at a cell border
        // cannot drop a cell. The exact squared-distance test below still decides membership.
        var slack = range * (1d + 1e-6);
        var minX = Cell(center.x - slack); var maxX = Cell(center.x + slack);
        var minY = Cell(center.y - slack); var maxY = Cell(center.y + slack);
        var minZ = Cell(center.z - slack); var maxZ = Cell(center.z + slack);
        var limit = range * range;
        for (var x = minX; x <= maxX; x++)
        for (var y = minY; y <= maxY; y++)
        for (var z = minZ; z <= maxZ; z++)
        {
            if (!cells.TryGetValue((x, y, z), out var ids)) continue;
            foreach (var id in ids)
            {
                ref var entity = ref pool[id];
                // Freed or reused slots are rejected here, because ids leave the cells only
                // through Refresh.
                if (entity.id != id || (requireWeaponTarget && entity.protoId <= 2024)) continue;
                var offset = entity.pos - center;
                if (offset.sqrMagnitude <= limit) nearby.Add(id);
            }
        }
        if (nearby.Count == 0) return 0;
        // Cell order is not semantic. Candidate order must match
        // vanilla's entity-id scan order before the vanilla RNG draws.
        nearby.Sort();
        // Takes one RandomTable draw for each candidate after the first. Candidate k replaces the
        // current choice when the draw over k+1 values is 0, so three candidates cost two draws.
        var selected = nearby[0];
        for (var ordinal = 1; ordinal < nearby.Count; ordinal++)
            if (RandomTable.Integer(ref seed, ordinal + 1) == 0) selected = nearby[ordinal];
        return selected;
        }
    }

    internal void Refresh(EntityData[] pool, int id)
    {
        lock (cells)
        {
        // Ids beyond the indexed range are picked up later when Select extends the index.
        if (pool != indexedPool || id <= 0 || id >= indexedEnd) return;
        if (pool[id].id == id) Place(id, pool[id].pos);
        else if (locations.TryGetValue(id, out var old))
            Remove(id, old);
        }
    }

    private void Place(int id, Vector3 position)
    {
        var cell = (Cell(position.x), Cell(position.y), Cell(position.z));
        if (locations.TryGetValue(id, out var old))
        {
            if (old == cell) return;
            Remove(id, old);
        }
        if (!cells.TryGetValue(cell, out var ids)) cells.Add(cell, ids = new List<int>());
        ids.Add(id); locations.Add(id, cell);
    }

    private void Remove(int id, (int X, int Y, int Z) cell)
    {
        var ids = cells[cell]; ids.Remove(id);
        if (ids.Count == 0) cells.Remove(cell);
        locations.Remove(id);
    }
}

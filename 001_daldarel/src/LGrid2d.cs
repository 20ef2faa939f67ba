/*
 * Sorts items into square cells of blockSize units on the x-z plane, one int key per cell; a
 * cell's list is created when its first item arrives.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 平面分区：把物体按 blockSize*blockSize 的格子归类
/// </summary>
public class LGrid2d<T>
{
    public int blockSize = 30;
    public Dictionary<int, List<T>> cells = new Dictionary<int, List<T>>();

    public void Add(T item, float x, float z)
    {
        int bx, bz;
        GetBlock(x, z, out bx, out bz);
        AddByKey(item, GetKeyByBlock(bx, bz));
    }

    public void AddByKey(T item, int key)
    {
        List<T> cell;
        if (!cells.TryGetValue(key, out cell))
        {
            cell = new List<T>();
            cells[key] = cell;
        }
        cell.Add(item);
    }

    public void GetBlock(float x, float z, out int bx, out int bz)
    {
        bx = Mathf.FloorToInt(x / blockSize);
        bz = Mathf.FloorToInt(z / blockSize);
    }

    /// <summary>
    /// 每个格子一个key：x 在高16位，z 在低16位，负数格子也适用
    /// </summary>
    public int GetKeyByBlock(int bx, int bz)
    {
        // Block (-1, 2) packs to 0xFFFF0000 | 2, and key >> 16 with the short cast recovers -1 and
        // 2. Coordinates outside the signed 16-bit range do not round-trip.
        return (bx << 16) | (bz & 0xFFFF);
    }

    public string GetDebugKeyInfor(int key)
    {
        return string.Format("({0},{1})", key >> 16, (short)(key & 0xFFFF));
    }
}

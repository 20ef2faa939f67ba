/*
 * Keeps the result of merging one area's meshes and pools the GameObjects that show it.
 * DymAreaPool reuses the most recently released object before building a new one with a MeshFilter
 * and MeshRenderer. CombinedMeshArea.Release hands each CombinedMesh's object back to the pool and
 * can turn its listed renderers back on. It then destroys the merged meshes and finally the area
 * root.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeshComponent
{
    public MeshFilter _filder;
    public MeshRenderer _render;
}

/// <summary>
/// 同一分区内材质和lightmap都相同的网格
/// </summary>
public class MeshComponentList
{
    public Material _material;
    public int _lightmapIndex;
    public List<MeshComponent> _meshs;
}

public enum MeshAreaState
{
    LOADING,
    LOADED,
    RELEASE,
}

public class CombinedMesh
{
    public DymAreaObj obj;
    public List<MeshRenderer> renders = new List<MeshRenderer>();
    public Mesh mesh;
}

/// <summary>
/// 一个分区合批后的结果
/// </summary>
public class CombinedMeshArea
{
    public GameObject areaRoot;
    public MeshAreaState mState = MeshAreaState.LOADING;
    public List<CombinedMesh> meshs = new List<CombinedMesh>();

    /// <summary>
    /// ClearMesh and the Destroy of areaRoot must come after the loop, since the pooled objects are
    /// unparented only inside pool.Release.
    /// </summary>
    public void Release(bool showRenders, DymAreaPool pool)
    {
        for (int i = 0; i < meshs.Count; i++)
        {
            pool.Release(meshs[i].obj);
            if (showRenders)
            {
                foreach (MeshRenderer render in meshs[i].renders)
                {
                    render.enabled = true;
                }
            }
        }
        ClearMesh();
        GameObject.Destroy(areaRoot);
    }

    /// <summary>
    /// 删除已经合好的网格
    /// </summary>
    public void ClearMesh()
    {
        for (int i = 0; i < meshs.Count; i++)
        {
            // Mesh assets are not freed with the GameObjects that showed them, so each merged mesh
            // is destroyed here.
            GameObject.Destroy(meshs[i].mesh);
        }
        meshs.Clear();
    }
}

public class DymAreaPool
{
    List<DymAreaObj> tempArea = new List<DymAreaObj>();

    public DymAreaObj GetDymAreaObj()
    {
        DymAreaObj obj;
        if (tempArea.Count > 0)
        {
            // Takes the last entry, so removing it shifts nothing in the list.
            obj = tempArea[tempArea.Count - 1];
            tempArea.RemoveAt(tempArea.Count - 1);
            obj.obj.SetActive(true);
        }
        else
        {
            obj = new DymAreaObj();
            obj.obj = new GameObject();
            obj._filter = obj.obj.AddComponent<MeshFilter>();
            obj._render = obj.obj.AddComponent<MeshRenderer>();
        }
        return obj;
    }

    /// <summary>
    /// 放回池中，先脱离分区节点，分区节点删除时不会连带删除
    /// </summary>
    public void Release(DymAreaObj obj)
    {
        obj._filter.sharedMesh = null;
        obj.obj.SetActive(false);
        obj.obj.transform.parent = null;
        tempArea.Add(obj);
    }
}

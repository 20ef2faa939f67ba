/*
 * Combines scene meshes into larger per-area meshes around a followed transform, building them a
 * little each frame and releasing them when the area leaves view. On Start, SeparationMesh walks
 * the scene objects, buckets renderers into square grid cells by world x and z, and groups each
 * cell's meshes by shared material and lightmap index. Each Update finds the 3x3 cells around the
 * followed position, queues cells not yet in mMeshs into a ring buffer, and releases or marks
 * cells that dropped out of that set. One endless coroutine drains the queue, copying source
 * meshes into pooled temporary meshes, rewriting their lightmap UVs and combining them in
 * vertex-limited batches, one batch per frame. mMeshs and each area's mState (LOADING, LOADED,
 * RELEASE) are shared by Update and the coroutine and decide which of them releases an area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Handed out by DymAreaPool.GetDymAreaObj; the coroutine sets the filter's mesh and the renderer's
/// material, lightmap index and scale offset.
/// </summary>
public class DymAreaObj
{
    public GameObject obj;
    public MeshFilter _filter;
    public MeshRenderer _render;
}

/// <summary>
/// Array-backed stack of reusable Mesh objects: GetDymObj pops the top one or creates a new Mesh
/// when empty, and Release clears a mesh and pushes it.
/// </summary>
public class DymMeshPool
{
    public Mesh[] tempArea = new Mesh[20];
    private int tempCount = 0;
    private int tempArrayCount = 20;
    public Mesh GetDymObj()
    {
        Mesh obj = null;
        if (tempCount > 0)
        {
            obj = tempArea[tempCount - 1];
            tempCount--;
        }
        else
        {
            obj = new Mesh();
        }
        return obj;
    }

    public void Release(Mesh t)
    {
        t.Clear();
        // Example: with 20 meshes pooled, releasing a 21st resizes tempArea to 40 slots and stores
        // the mesh at index 20.
        if (tempCount == tempArrayCount)
        {
            Array.Resize(ref tempArea, tempArrayCount + 20);
            tempArrayCount += 20;
        }
        tempArea[tempCount] = t;
        tempCount++;
    }

    public void Clear()
    {
        // Destroys only meshes currently in the pool; meshes handed out by GetDymObj and not yet
        // released are untouched.
        for (int i = 0; i < tempCount; i++)
        {
            UnityEngine.GameObject.Destroy(tempArea[i]);
        }
        tempCount = 0;
    }
}

/// <summary>
/// 合批类
/// </summary>
public class DymMeshCombiner : MonoBehaviour
{
    /// <summary>
    /// Keys of the populated cells in one 3x3 neighbourhood; nine slots suffice because Update adds
    /// at most one key per neighbouring cell after Count is reset.
    /// </summary>
    class MeshKeyArray
    {
        public int Count = 0;
        public int[] keys = new int[9];
    }

    /// <summary>
    /// Queue entry for one area in the loading ring buffer; slots are reused, so the coroutine
    /// copies the fields out as soon as it dequeues one.
    /// </summary>
    class DymCombinList
    {
        public CombinedMeshArea _mesh_area;
        public List<MeshComponentList> _conbinedMeshComponent;
        public int key;
    }
    GameObject _root;
    /// <summary>
    /// Read in Start and SeparationMesh; both grids get the same value, so cell keys from the
    /// temporary grid line up with mArea.
    /// </summary>
    public int blockSize = 30;//合批分区，blockSize*blockSize大小为一批
    public Transform followPlayer;//影响分区以这个为中心
    /// <summary>
    /// Milliseconds, compared with the previous frame's Time.deltaTime to decide whether the
    /// coroutine waits an extra frame before combining an area.
    /// </summary>
    public int JumpFrameLimit = 45;
    /// <summary>
    /// Emptied at the end of SeparationMesh, so entries must be added before Start; children of a
    /// listed transform are still visited.
    /// </summary>
    public HashSet<Transform> bigObj = new HashSet<Transform>();//超大obj，不参及合批
    public bool hideOutOfView = false;//是否隐藏合批后超出视野的物体  true 影响lihgtmap 
    /// <summary>
    /// Cell key to combined area; an entry exists from the moment a cell is queued until it is
    /// released, which stops the same cell from being queued twice.
    /// </summary>
    Dictionary<int, CombinedMeshArea> mMeshs = new Dictionary<int, CombinedMeshArea>();
    LGrid2d<MeshComponentList> mArea = new LGrid2d<MeshComponentList>();//每一个分区

    /// <summary>
    /// Update swaps these each frame; keys present in the old list but missing from the new one are
    /// the cells that just left the neighbourhood.
    /// </summary>
    MeshKeyArray mAreaNewList = new MeshKeyArray();//分隔区域-后来
    MeshKeyArray mAreaOldList = new MeshKeyArray();//分隔区域-先
    public bool bAutoBindToCharactorControl = false;
    /// <summary>
    /// Supplies the GameObjects that hold combined meshes; passed to the coroutine and to every
    /// CombinedMeshArea.Release call.
    /// </summary>
    DymAreaPool mTempAreaPool = new DymAreaPool();
    DymMeshPool mTempMeshPool = new DymMeshPool();
    /// <summary>
    /// Walked once by SeparationMesh and then set to null; when null or empty, this component's own
    /// GameObject is the root.
    /// </summary>
    public Transform[] rootList;//场景物体列表
    public enum RunningType
    {
        NORMAL = 0,//正常
        /// <summary>
        /// 180个物体会引起1-3毫秒以上的卡顿
        /// </summary>
        AUTO_JUMP_FRAME = 1,
        /// <summary>
        /// 部分设备会400个物体会出现渲染异常
        /// </summary>
        SMALL_MAX_SIZE = 2,
        /// <summary>
        /// Modes are compared by equality, not as bit flags, so this combined value is listed
        /// explicitly next to the single modes in both checks that use it.
        /// </summary>
        SMALL_MAX_SIZE_AND_AUTO_JUMP_FRAME = 4,
    }
    /// <summary>
    /// 解决部分显卡单合批65535顶点不够用问题
    /// 如出图片模糊或闪烁，需降低顶点数或设置成SMALL_MAX_SIZE
    /// </summary>
    public RunningType mRunningType = RunningType.NORMAL;

    #region 进入下一帧加载物体   解决初始加载导致的卡顿
    private const int MAX_LOADING_COUNT = 10;//缓存初始大小，满时按此扩容
    /// <summary>
    /// Ring buffer of queued areas: mLoadingCurPosition is the next slot to read,
    /// mLoadingInserPosition the next slot to write, and mLoadingCount the number of unread slots.
    /// </summary>
    DymCombinList[] mLoadingList;
    private int mLoadingCount = 0;
    private int mLoadingInserPosition = 0;
    private int mLoadingCurPosition = 0;

    void InitDymLoadingList()
    {
        // Must run before the first InsertLoadingArea; all slots are preallocated, so inserts only
        // overwrite fields.
        mLoadingList = new DymCombinList[MAX_LOADING_COUNT];
        for (int i = 0; i < MAX_LOADING_COUNT; i++)
        {
            mLoadingList[i] = new DymCombinList();
        }
    }
    DymCombinList GetNextLoadingArea()
    {
        // Returns null when the queue is empty; the returned slot stays in the array and a later
        // insert can overwrite it.
        DymCombinList ret = null;
        if (mLoadingCount > 0)
        {
            ret = mLoadingList[mLoadingCurPosition];
            mLoadingCurPosition++;
            mLoadingCount--;
            mLoadingCurPosition %= mLoadingList.Length;
        }
        return ret;
    }

    void InsertLoadingArea(CombinedMeshArea _mesh_area, List<MeshComponentList> _conbinedMeshComponent, int key)
    {
        // When full, e.g. length 10 with both positions at 3, ten blank slots go in at index 3:
        // unread slots 3..9 move to 13..19, slots 0..2 stay, the read position becomes 13 and the
        // new area lands in 3, so reading 13..19, 0..2, 3 keeps arrival order.
        if (mLoadingCount == mLoadingList.Length)
        {
            //缓存已满时在插入位置扩容，未处理的区域不被覆盖
            List<DymCombinList> list = new List<DymCombinList>(mLoadingList);
            for (int i = 0; i < MAX_LOADING_COUNT; i++)
            {
                list.Insert(mLoadingInserPosition, new DymCombinList());
            }
            mLoadingList = list.ToArray();
            // A full ring has its write position equal to its read position, so the unread entries
            // from that slot on moved up by MAX_LOADING_COUNT and the read position must follow
            // them.
            mLoadingCurPosition += MAX_LOADING_COUNT;
        }
        mLoadingList[mLoadingInserPosition]._mesh_area = _mesh_area;
        mLoadingList[mLoadingInserPosition]._conbinedMeshComponent = _conbinedMeshComponent;
        mLoadingList[mLoadingInserPosition].key = key;
        mLoadingInserPosition++;
        mLoadingInserPosition %= mLoadingList.Length;
        mLoadingCount++;
    }
    #endregion

    /// <summary>
    /// 交换判断区域
    /// </summary>
    void SwitchAndClearNewList()
    {
        // Swapping references reuses both arrays: the list built last frame becomes the old list
        // and the other one is emptied for this frame.
        MeshKeyArray temp = mAreaOldList;
        mAreaOldList = mAreaNewList;
        mAreaNewList = temp;
        mAreaNewList.Count = 0;
    }

    void AddToNewList(int key)
    {
        // No bounds check: callers add at most nine keys per frame after SwitchAndClearNewList
        // resets Count.
        mAreaNewList.keys[mAreaNewList.Count] = key;
        mAreaNewList.Count++;
    }

    /// <summary>
    /// Static, so it is shared by every DymMeshCombiner; each Update overwrites it with the
    /// followed transform's x and z.
    /// </summary>
    static public Vector2 centerPosition = Vector2.zero;//以这个为中心

    void BeginSample(string str)
    {
    }

    void EndSample()
    {
    }

    /// <summary>
    /// 把每一个MeshFilter保存到area
    /// </summary>
    void SeparationMesh()
    {
        System.Diagnostics.Stopwatch mStopwactch = new System.Diagnostics.Stopwatch();
        mStopwactch.Start();

        // Temporary grid of individual renderers per cell; only groups of two or more are copied
        // into mArea.
        LGrid2d<MeshComponent> _grid2d = new LGrid2d<MeshComponent>();
        _grid2d.blockSize = blockSize;
        //利用栈来避免递归
        Stack<GameObject> _stack = new Stack<GameObject>();
        if(null == rootList || rootList.Length ==0)
        {
            _stack.Push(this.gameObject);
        }
        else
        {
            for (int mIndex = 0; mIndex < rootList.Length; mIndex++)
            {
                _stack.Push(rootList[mIndex].gameObject);
            }
            // Cleared after use, so a later call would start from this component's own GameObject.
            rootList = null;
        }

        while (_stack.Count > 0)
        {
            GameObject _current_obj = _stack.Pop();
            // Inactive objects are skipped along with their children; active ones are visited even
            // without a renderer, so their children are still reached.
            if (_current_obj.activeInHierarchy)
            {
                MeshFilter _meshFilter = _current_obj.GetComponent<MeshFilter>();
                MeshRenderer _meshRender = _current_obj.GetComponent<MeshRenderer>();
                if (null != _meshFilter && null != _meshRender)
                {
                    MeshComponent _com = new MeshComponent();
                    _com._filder = _meshFilter;
                    _com._render = _meshRender;
                    // A big object's renderer is left as it is and never enters the grid.
                    if (!bigObj.Contains(_current_obj.transform))
                    {
                        if (hideOutOfView)
                        {
                            // Switched off now; renderers left alone in their group are enabled
                            // again below, the rest stay off until their area is released.
                            _meshRender.enabled = false;
                        }
                        // Bucketed by world x and z, so height is ignored.
                        _grid2d.Add(_com, _current_obj.transform.position.x, _current_obj.transform.position.z);
                    }
                }
                int ChildCount = _current_obj.transform.childCount;
                for (int n = 0; n < ChildCount; ++n)
                {
                    _stack.Push(_current_obj.transform.GetChild(n).gameObject);
                }
            }
        }

        // Each cell is split by shared material and then by lightmap index, since one combined
        // mesh carries one material and one lightmap.
        foreach (var item in _grid2d.cells)
        {
            List<MeshComponent> _meshcompents = item.Value;
            Dictionary<Material, List<MeshComponent>> _materialcom = new Dictionary<Material, List<MeshComponent>>();
            int MeshComsLen = _meshcompents.Count;
            for (int i = 0; i < MeshComsLen; i++)
            {
                MeshComponent _temp = _meshcompents[i];
                if (!_materialcom.TryGetValue(_temp._render.sharedMaterial, out List<MeshComponent> temp_mesh_component))
                {
                    temp_mesh_component = new List<MeshComponent>();
                    _materialcom[_temp._render.sharedMaterial] = temp_mesh_component;
                }
                temp_mesh_component.Add(_temp);
            }

            foreach (var mat_item in _materialcom)
            {
                Dictionary<int, List<MeshComponent>> lightmap_area = new Dictionary<int, List<MeshComponent>>();
                int MeshLen = mat_item.Value.Count;
                for (int j = 0; j < MeshLen; j++)
                {
                    if (!lightmap_area.TryGetValue(mat_item.Value[j]._render.lightmapIndex, out List<MeshComponent> temp_mesh))
                    {
                        temp_mesh = new List<MeshComponent>();
                        lightmap_area[mat_item.Value[j]._render.lightmapIndex] = temp_mesh;
                    }
                    temp_mesh.Add(mat_item.Value[j]);
                }

                foreach (var tt in lightmap_area)
                {
                    if (tt.Value.Count > 1)//如果只有一个就不通过合批合
                    {
                        MeshComponentList cmp = new MeshComponentList();
                        cmp._material = mat_item.Key;
                        cmp._lightmapIndex = tt.Key;
                        cmp._meshs = tt.Value;
                        // Stored under the temporary grid's cell key, which relies on both grids
                        // using the same blockSize.
                        mArea.AddByKey(cmp, item.Key);
                    }
                    else if (hideOutOfView)
                    {
                        tt.Value[0]._render.enabled = true;
                    }
                }
            }
        }

        bigObj.Clear();
        mStopwactch.Stop();
    }
    public Dictionary<int, int> test = new Dictionary<int, int>();
    IEnumerator ConbineMeshDynCoroutineEx(DymAreaPool tempAreaPool)
    {
        // Runs for the component's lifetime; with an empty queue it yields once per frame,
        // otherwise it builds one area batch by batch.
        while (true)
        {
            DymCombinList item = GetNextLoadingArea();
            if (item == null)
            {
                yield return null;
            }
            else
            {
                // Fields are copied out at once because this ring-buffer slot can be reused by
                // InsertLoadingArea during later yields.
                CombinedMeshArea _mesh_area = item._mesh_area;
                List<MeshComponentList> _conbinedMeshComponent = item._conbinedMeshComponent;
                int key = item.key;

                GameObject _subRoot = new GameObject();
                _mesh_area.areaRoot = _subRoot;
                _subRoot.name = "Area " + mArea.GetDebugKeyInfor(key);
                _subRoot.transform.parent = _root.transform;
                // Example: a previous frame of 0.05 s gives 50 ms, over the default 45, so in the
                // auto jump modes the area waits one more frame before its first batch.
                if ((int)(Time.deltaTime * 1000) > JumpFrameLimit)
                {
                    if (mRunningType == RunningType.AUTO_JUMP_FRAME || mRunningType == RunningType.SMALL_MAX_SIZE_AND_AUTO_JUMP_FRAME)
                    {
                        yield return null;
                    }
                }
                int dymId = 0;
                // Caps each combined mesh at 65535 vertices, the range of Unity's default 16-bit
                // index format; the small modes use 65535*2/3 = 43690.
                int _limit = 65535;
                if (mRunningType == RunningType.SMALL_MAX_SIZE || mRunningType == RunningType.SMALL_MAX_SIZE_AND_AUTO_JUMP_FRAME)
                {
                    _limit = _limit * 2 / 3;
                }
                int _cmp_len = _conbinedMeshComponent.Count;
                for (int index = 0; index < _cmp_len; index++)
                {
                    MeshComponentList _mclist = _conbinedMeshComponent[index];
                    int _temp_count = _mclist._meshs.Count;
                    List<MeshComponent> _meshs = _mclist._meshs;//合批网格信息
                    // An area marked RELEASE by RemoveAreaOutOfView while loading stops adding
                    // batches and is released after the loops.
                    if (_mesh_area.mState == MeshAreaState.RELEASE)
                    {
                        break;
                    }
                    int temp_index = 0;
                    while (_temp_count > 0)
                    {
                        if (_mesh_area.mState == MeshAreaState.RELEASE)
                        {
                            break;
                        }
                        BeginSample("DymMeshCombiner");
                        // Greedy batch: take meshes from temp_index until the running vertex total
                        // passes the limit, but always at least one. Example: counts 30000, 30000,
                        // 10000 under 65535 give a batch of two; a single 70000-vertex mesh forms
                        // a batch alone.
                        int limitcount = 0;
                        int tempcount = 0;
                        for (int i = 0; i < _temp_count; i++)
                        {
                            tempcount += _meshs[temp_index + i]._filder.sharedMesh.vertexCount;
                            if (tempcount > _limit && limitcount > 0)
                            {
                                break;
                            }
                            limitcount++;
                        }
                        BeginSample("ForDymMeshCombinerP");
                        DymAreaObj dyObj = tempAreaPool.GetDymAreaObj();
                        GameObject _subRootChild = dyObj.obj;
                        _subRootChild.transform.parent = _subRoot.transform;
                        _subRootChild.name = "My mesh " + (dymId).ToString();
                        dymId++;
                        MeshFilter _newMeshFilter = dyObj._filter;
                        MeshRenderer _newMeshRender = dyObj._render;
                        _newMeshRender.sharedMaterial = _mclist._material;
                        // Every mesh in the group shares this lightmap index; the identity scale
                        // offset below works because each mesh's own scale and offset are baked
                        // into its uv2.
                        _newMeshRender.lightmapIndex = _meshs[temp_index]._render.lightmapIndex;
                        _newMeshRender.lightmapScaleOffset = new Vector4(1f, 1, 0, 0);
                        CombineInstance[] _combine = new CombineInstance[limitcount];
                        List<Mesh> delMesh = new List<Mesh>();
                        CombinedMesh meshDate = new CombinedMesh();
                        meshDate.obj = dyObj;
                        EndSample();
                        BeginSample("ForDymMeshCombiner1");
                        for (int com_index = 0; com_index < limitcount; com_index++)
                        {
                            BeginSample("ForDymMeshCombinerA");
                            // The source renderer is recorded in the area's CombinedMesh and
                            // switched off so original and combined geometry are not both drawn.
                            MeshRenderer temp_render = _meshs[temp_index]._render;
                            meshDate.renders.Add(temp_render);
                            temp_render.enabled = false;
                            // Source data is copied into a pooled temporary mesh so uv2 can be
                            // rewritten without changing the shared mesh asset.
                            Mesh t = mTempMeshPool.GetDymObj();
                            Mesh m_mesh = _meshs[temp_index]._filder.sharedMesh;
                            t.vertices = m_mesh.vertices;
                            t.triangles = m_mesh.triangles;
                            t.uv = m_mesh.uv;
                            t.normals = m_mesh.normals;
                            t.tangents = m_mesh.tangents;
                            t.colors32 = m_mesh.colors32;
                            int uv2counts = m_mesh.uv2.Length;
                            Vector2[] t_uv2 = new Vector2[uv2counts];
                           float x_scale_offset= _meshs[temp_index]._render.lightmapScaleOffset.x;
                            float y_scale_offset = _meshs[temp_index]._render.lightmapScaleOffset.y;
                            Vector2 _new_scale_offset = new Vector2(_meshs[temp_index]._render.lightmapScaleOffset.z, _meshs[temp_index]._render.lightmapScaleOffset.w);
                            Vector2[] t_meshUv2 = m_mesh.uv2;
                            EndSample();
                            BeginSample("ForDymMeshCombiner");
                            for (int i = 0; i < uv2counts; i++)
                            {
                                Vector2 uv2 = t_meshUv2[i];
                                // Example: uv2 (0.5, 0.5) with scale offset (0.25, 0.25, 0.1, 0.2)
                                // becomes (0.225, 0.325).
                                t_uv2[i] = new Vector2(uv2.x* x_scale_offset + _new_scale_offset.x, uv2.y* y_scale_offset + _new_scale_offset.y);
                            }
                            EndSample();
                            t.uv2 = t_uv2;
                            delMesh.Add(t);
                            _combine[com_index].mesh = t;
                            // localToWorldMatrix bakes each part's world placement into the
                            // combined vertices.
                            _combine[com_index].transform = _meshs[temp_index]._filder.transform.localToWorldMatrix;
                            temp_index++;
                        }
                        EndSample();
                        Mesh _combine_mesh = new Mesh();
                        _combine_mesh.name = "Dym Combined " + _subRoot.name;
                        BeginSample("ForDymMeshCombiner4");
                        // mergeSubMeshes true yields a single submesh, matching the one shared
                        // material on the new renderer.
                        _combine_mesh.CombineMeshes(_combine, true);
                        EndSample();
                        _newMeshFilter.sharedMesh = _combine_mesh;
                        int count = delMesh.Count;
                        BeginSample("ForDymMeshCombiner5");
                        for (int delIndex = 0; delIndex < count; delIndex++)
                        {
                            // Temporary copies go back to the pool once combined; Release clears
                            // them.
                            mTempMeshPool.Release(delMesh[delIndex]);
                        }
                        EndSample();
                        delMesh.Clear();
                        meshDate.mesh = _combine_mesh;
                        _mesh_area.meshs.Add(meshDate);
                        _temp_count -= limitcount;
                        EndSample();
                        // Yielding after every batch spreads one area's combining over several
                        // frames.
                        yield return null;
                    }
                }

                if (_mesh_area.mState == MeshAreaState.RELEASE)
                {
                    // The key is removed only now, so ContainsKey blocks a duplicate load until
                    // this point and the next Update may queue the cell again if it is back in
                    // view.
                    mMeshs.Remove(key);
                    BeginSample("Release");
                    _mesh_area.Release(!hideOutOfView, tempAreaPool);
                    EndSample();
                }
                else
                {
                    _mesh_area.mState = MeshAreaState.LOADED;
                }
            }
        }
    }

    // Use this for initialization
    void Start()
    {
        // Order matters: the queue must exist before Update inserts, mArea needs blockSize before
        // SeparationMesh fills it, and _root must exist before the coroutine parents areas under
        // it.
        InitDymLoadingList();
        mArea = new LGrid2d<MeshComponentList>();
        mArea.blockSize = blockSize;
        _root = new GameObject();
        _root.name = "Dym Root _" + this.gameObject.name;
        SeparationMesh();
        StartCoroutine(ConbineMeshDynCoroutineEx(mTempAreaPool));
    }

    void Update()
    {
        if (bAutoBindToCharactorControl)
        {
            // Overrides any assigned followPlayer every frame while enabled.
            followPlayer = daldarel.CameraFollow.Instance.cameraPivot;
        }
        // Without a followed transform nothing is queued or released this frame.
        if (null == followPlayer)
        {
            return;
        }
        centerPosition = new Vector2(followPlayer.transform.position.x, followPlayer.transform.position.z);
        int CenterBlockX = 0;
        int CenterBlockY = 0;
        mArea.GetBlock(centerPosition.x, centerPosition.y, out CenterBlockX, out CenterBlockY);
        //先交换再判断分区是否在视野
        SwitchAndClearNewList();
        List<MeshComponentList> mTemp;
        //判断周围9个区域，加载未加载的区域
        //Async load dynamic batch env prefabs.
        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
            {
                int CenterBlockOffsetX = CenterBlockX + i;
                int CenterBlockOffsetY = CenterBlockY + j;
                int key = mArea.GetKeyByBlock(CenterBlockOffsetX, CenterBlockOffsetY);
                // Only cells that got a combinable group in SeparationMesh exist in mArea.cells,
                // so empty cells add no key.
                if (mArea.cells.TryGetValue(key, out mTemp))
                {
                    // Added even when the area is already loading or loaded, so
                    // RemoveAreaOutOfView sees it as still in view.
                    AddToNewList(key);
                    if (!mMeshs.ContainsKey(key))
                    {
                        CombinedMeshArea _mesh_area = new CombinedMeshArea();
                        // Registered in mMeshs before the coroutine reaches it, so later Updates
                        // do not queue it again.
                        _mesh_area.mState = MeshAreaState.LOADING;
                        mMeshs[key] = _mesh_area;
                        InsertLoadingArea(_mesh_area, mTemp, key);
                    }
                }
            }
        // Runs after the new list is built so it can compare it with the previous frame's list.
        RemoveAreaOutOfView();
    }

    /// <summary>
    /// 删除视野外的资源
    /// </summary>
    void RemoveAreaOutOfView()
    {
        int curKey = 0;
        bool isNew = true;
        // Each key of the previous neighbourhood missing from the current one has left view; at
        // most nine by nine comparisons.
        for (int i = 0; i < mAreaOldList.Count; i++)
        {
            isNew = true;
            curKey = mAreaOldList.keys[i];
            for (int j = 0; j < mAreaNewList.Count; j++)
            {
                if (mAreaNewList.keys[j] == curKey)
                {
                    isNew = false;
                    break;
                }
            }
            CombinedMeshArea _mesh_area;
            if (isNew && mMeshs.TryGetValue(curKey, out _mesh_area))
            {
                // A loaded area is released at once; a loading one is only marked, because the
                // coroutine is still building it and releases it when its loop ends.
                if (_mesh_area.mState == MeshAreaState.LOADED)
                {
                    mMeshs.Remove(curKey);
                    BeginSample("Release");
                    _mesh_area.Release(!hideOutOfView, mTempAreaPool);
                    EndSample();
                }
                else if (_mesh_area.mState == MeshAreaState.LOADING)
                {
                    // Areas already in RELEASE match neither branch and stay in mMeshs until the
                    // coroutine releases them.
                    _mesh_area.mState = MeshAreaState.RELEASE;
                }
            }
        }
    }

    void OnDestroy()
    {
        int key = 0;
        // Stopping the coroutine first keeps it from adding batches while areas are torn down.
        StopAllCoroutines();
        for (int i = 0; i < mAreaNewList.Count; i++)
        {
            key = mAreaNewList.keys[i];
            CombinedMeshArea _mesh_area;
            // Removals happen in this key loop, before mMeshs.Values is enumerated below, since
            // changing a Dictionary while enumerating it throws.
            if (mMeshs.TryGetValue(key, out _mesh_area))
            {
                if (_mesh_area.mState == MeshAreaState.LOADED)
                {
                    mMeshs.Remove(key);
                    BeginSample("Release");
                    // Called with false here, unlike the !hideOutOfView passed in the other
                    // Release calls.
                    _mesh_area.Release(false, mTempAreaPool);
                    EndSample();
                }
                else if (_mesh_area.mState == MeshAreaState.LOADING)
                {
                    _mesh_area.mState = MeshAreaState.RELEASE;
                    _mesh_area.ClearMesh();
                }
            }
        }
        //协程已停止，待释放的区域在这里删除网格，分区节点随根节点删除
        foreach (CombinedMeshArea _area in mMeshs.Values)
        {
            _area.ClearMesh();
        }
        GameObject.Destroy(_root);
        // Destroys the temporary meshes still held in the pool.
        mTempMeshPool.Clear();
    }
}

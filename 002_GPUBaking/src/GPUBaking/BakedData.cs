/*
 * Stores a scene's baked lighting as serialized data and applies it again at load time. The data
 * covers lightmap textures, the lightmap index and scale/offset of each renderer or terrain, the
 * bake output of each light, light probe coefficients and the ambient probe. On Awake,
 * UpdateBakingState first releases any slots this component placed earlier. It then writes the
 * ambient probe, copies uv into uv2 for the listed meshes, and places its lightmaps in
 * LightmapSettings.lightmaps, recording the first slot in _lmidxBase. Finally it restores each
 * light's bakingOutput. UpdateBakedMesh adds _lmidxBase to the stored local indices, so it must
 * follow that step; light probes are written from Update, and OnDestroy hands the textures back
 * and empties the slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Jobs;
using UnityEngine.Rendering;
using GPUBaking;

namespace GPUBaking
{
    /// <summary>
    /// ExecuteInEditMode makes Awake, Update and OnDestroy run in the editor too, which is why
    /// UpdateLightmaps checks Application.isPlaying before clearing texture references.
    /// </summary>
    [ExecuteInEditMode]
    [DisallowMultipleComponent]
    public class BakedData : MonoBehaviour
    {
        [Serializable]
        public struct LightBakingData
        {
            public Light light;
            public bool baked;
            public LightmapBakeType bakeType;
            public int shadowmaskChannel;
            public MixedLightingMode mixedLighting;
        }

        [Serializable]
        public struct Lightmap
        {
            public Texture2D lightmap;//光照图lm纹理
            public Texture2D shadowmask;//阴影蒙版
        }


        [Serializable]
        public struct Shadowmask
        {
            public string path;
            public string assetPath;
        }


        [Serializable]
        public struct MeshBakingData
        {
            public Terrain terrain;//地形
            public MeshRenderer renderer;//烘焙的渲染器
            public int lmIdx;
            public Vector4 scaleOffset;
        }

        /// <summary>
        /// The 27 ambient probe coefficients split by colour channel: index i of each array holds
        /// coefficient i of the R, G or B row, filled by SetAmbientProbe and read by UpdateAmbient.
        /// </summary>
        [SerializeField] private float[] _ambientR = new float[9];
        [SerializeField] private float[] _ambientG = new float[9];
        [SerializeField] private float[] _ambientB = new float[9];
        /// <summary>
        /// UnloadLMs puts this into global slot 0 instead of null when it releases that slot.
        /// </summary>
        [SerializeField] public Texture2D default_lm = null;
        [SerializeField] private MeshBakingData[] _bakedMesh;
        [SerializeField] private LightBakingData[] _bakedLights;
        /// <summary>
        /// Replaces LightmapSettings.lightProbes.bakedProbes in UpdateLightProbes, and only when
        /// both arrays hold the same number of probes.
        /// </summary>
        [SerializeField] private SphericalHarmonicsL2[] _bakedProbes;

        /// <summary>
        /// In play mode, texture references are cleared by UpdateLightmaps once handed to
        /// LightmapSettings, and put back by UnloadLMs.
        /// </summary>
        [SerializeField] public Lightmap[] _lightmapData;
        /// <summary>
        /// On every UpdateBakingState each listed mesh gets its uv channel copied over uv2, the
        /// channel Unity reads lightmap coordinates from.
        /// </summary>
        [SerializeField] public List<Mesh> ReAtlasingMesh = new List<Mesh>();

        //Runtime用光照图起始索引
        private int _lmidxBase = -1;
        /// <summary>
        /// A value of -1 means this component has nothing placed in the global array, and UnloadLMs
        /// returns early on it.
        /// </summary>
        public int LmidxBase { get => _lmidxBase; set => _lmidxBase = value; }
        public MeshBakingData[] BakedMesh { get => _bakedMesh; set => _bakedMesh = value; }

        private bool _initialUpdate = true;
        public bool _updateBakedMeshRuntime = false;
        /// <summary>
        /// Stays true until UpdateLightProbes either writes the probes or meets a case it stops on;
        /// a missing global probe set leaves it true, so Update tries again next frame.
        /// </summary>
        private bool _needUpdateLightProbes = true;
        /// <summary>
        /// When set, OnDestroy also runs UnloadUnusedLightmaps after releasing this component's own
        /// slots.
        /// </summary>
        public bool _unloadUnusedLightmaps = false;
        /// <summary>
        /// When set, UnloadLMs ends with Resources.UnloadUnusedAssets so the textures it dropped
        /// from the global array can be freed.
        /// </summary>
        public bool _autoRelease = true;

        /// <summary>
        /// Renderers for which UpdateLOD copies LOD0 lightmap settings to the matching renderers of
        /// the lower LOD levels.
        /// </summary>
        [SerializeField] public List<MeshRenderer> lodReuseLightmapMeshs = new List<MeshRenderer>();

        /// <summary>
        /// Marks each global slot that a MeshRenderer points at, then empties every unmarked slot.
        /// The array keeps its length, so other indices stay valid. Only MeshRenderer references
        /// keep a slot marked.
        /// </summary>
        public void UnloadUnusedLightmaps()
        {
            MeshRenderer[] _MeshRenderers = Resources.FindObjectsOfTypeAll<MeshRenderer>();

            LightmapData[] _lightmaps = LightmapSettings.lightmaps;
            bool[] _lightmapActive = new bool[_lightmaps.Length];
            for (int i = 0; i < _MeshRenderers.Length; i++)
            {
                // Skips the 65534/65535 "no lightmap" markers, negatives and slots past the global
                // array so they are never used as array indices.
                if (_MeshRenderers[i].lightmapIndex < 65534 && _MeshRenderers[i].lightmapIndex >= 0 && _MeshRenderers[i].lightmapIndex < _lightmapActive.Length)
                {
                    _lightmapActive[_MeshRenderers[i].lightmapIndex] = true;
                }
            }

            for (int i = 0; i < _lightmapActive.Length; i++)
            {
                if (!_lightmapActive[i])
                {
                    _lightmaps[i].lightmapColor = null;
                    _lightmaps[i].shadowMask = null;
                }
            }
            LightmapSettings.lightmaps = _lightmaps;
        }
        /// <summary>
        /// Acts only on renderers listed in lodReuseLightmapMeshs that sit under a LODGroup. For
        /// each renderer in LOD1 and below it finds a LOD0 renderer with the same name stem. It
        /// copies that renderer's probe usage and its baked and realtime lightmap index and
        /// scale/offset, so lower LODs reuse LOD0's lightmap area without entries of their own.
        /// </summary>
        public void UpdateLOD(MeshRenderer r)
        {
            bool _flag = false;
            for (int i = 0; i < lodReuseLightmapMeshs.Count; i++)
            {
                if (r == lodReuseLightmapMeshs[i])
                {
                    _flag = true;
                }
            }
            // GetComponentInParent also searches r's own GameObject, so a renderer placed directly
            // on the LODGroup object qualifies.
            if (!_flag || r == null || r.GetComponentInParent<LODGroup>() == null)
            {
                return;
            }

            LOD[] _lods = r.GetComponentInParent<LODGroup>().GetLODs();
            // Starts at 1 because LOD0 is the source of the settings and is never written.
            for (int i = 1; i < _lods.Length; i++)
            {
                for (int j = 0; j < _lods[i].renderers.Length; j++)
                {
                    for (int k = 0; k < _lods[0].renderers.Length; k++)
                    {
                        if (_lods[i].renderers[j] == null || _lods[0].renderers[k] == null || _lods[i].renderers[j].name.Length < 4 || _lods[0].renderers[k].name.Length < 4)
                        {
                            continue;
                        }
                        string _targetname = _lods[0].renderers[k].name;
                        string _name = _lods[i].renderers[j].name;
                        // Names are compared without their last four characters, so "Rock_LOD1"
                        // and "Rock_LOD0" match; names shorter than four characters are skipped
                        // above.
                        _targetname = _targetname.Substring(0, _targetname.Length - 4);
                        _name = _name.Substring(0, _name.Length - 4);

                        if (_targetname == _name && _lods[i].renderers[j] != null)
                        {
                            try
                            {
                                _lods[i].renderers[j].lightProbeUsage = _lods[0].renderers[k].lightProbeUsage;
                                _lods[i].renderers[j].lightmapIndex = _lods[0].renderers[k].lightmapIndex;
                                _lods[i].renderers[j].lightmapScaleOffset = _lods[0].renderers[k].lightmapScaleOffset;
                                _lods[i].renderers[j].realtimeLightmapIndex = _lods[0].renderers[k].realtimeLightmapIndex;
                                _lods[i].renderers[j].realtimeLightmapScaleOffset = _lods[0].renderers[k].realtimeLightmapScaleOffset;
                            }
                            catch
                            {
                                // Failures are logged only in development builds, and the search
                                // goes on with the next renderer.
                                if (Debug.isDebugBuild)
                                {
                                    Debug.Log("Lightmapped LOD : Error setting lightmap settings on " + r.name);

                                }
                            }
                            // Stops at the first LOD0 match, so a later LOD0 renderer with the
                            // same stem is never used for this renderer.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns each local index into a global one by adding _lmidxBase; for example, lmIdx 2 with
        /// a base of 5 gives the renderer index 7. Negative values and values of 65534 and up are
        /// written unchanged. UpdateBakingState must run first, or the base is still -1 and every
        /// index comes out one lower.
        /// </summary>
        public void UpdateBakedMesh()
        {
            if (_bakedMesh != null)
            {
                for (var i = 0; i < _bakedMesh.Length; i++)
                {
                    MeshBakingData data = _bakedMesh[i];
                    if (data.renderer != null)
                    {
                        if (data.lmIdx < 65534 && data.lmIdx >= 0)
                        {
                            data.renderer.lightmapIndex = data.lmIdx + _lmidxBase;
                        }
                        else
                        {
                            data.renderer.lightmapIndex = data.lmIdx;
                        }


                        data.renderer.lightmapScaleOffset = data.scaleOffset;
                        //如果制定了复用，则复制lightmapindex
                        UpdateLOD(data.renderer);
                    }
                    else if (data.terrain != null)
                    {
                        if (data.lmIdx < 65534 && data.lmIdx >= 0)
                        {
                            data.terrain.lightmapIndex = data.lmIdx + _lmidxBase;
                        }
                        else
                        {
                            data.terrain.lightmapIndex = data.lmIdx;
                        }
                        data.terrain.lightmapScaleOffset = data.scaleOffset;
                        // Flush applies the changed terrain lightmap settings to the terrain.
                        data.terrain.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Only the probe retry does work here, and it stops once _needUpdateLightProbes is
        /// cleared.
        /// </summary>
        private void Update()
        {
            if (_initialUpdate)
            {
                _initialUpdate = false;

            }
            if (_needUpdateLightProbes)
            {
                UpdateLightProbes();
            }
        }

        /// <summary>
        /// UpdateBakingState runs before UpdateBakedMesh because the latter needs the _lmidxBase it
        /// sets.
        /// </summary>
        private void Awake()
        {
            UpdateBakingState();
            if (_updateBakedMeshRuntime == true)
            {
                UpdateBakedMesh();
            }
        }

        private void UpdateReAtlasingMesh()
        {
            for (int i = 0; i < ReAtlasingMesh.Count; i++)
            {
                ReAtlasingMesh[i].uv2 = ReAtlasingMesh[i].uv;
            }
        }

        /// <summary>
        /// Reverses UpdateLightmaps: it reads this component's textures back from the global slots
        /// starting at _lmidxBase, empties those slots and resets the base. For example, a base of
        /// 3 with 2 entries reads and clears slots 3 and 4. The array length is kept so other
        /// components' indices don't move.
        /// </summary>
        private void UnloadLMs()
        {
            //没有lightmap
            if (_lmidxBase == -1)
            {
                return;
            }

            if (_lightmapData == null || _lightmapData.Length == 0)
            {
                return;
            }

            if (LightmapSettings.lightmaps == null || LightmapSettings.lightmaps.Length == 0)
            {
                return;
            }

            LightmapData[] srcLightmaps = LightmapSettings.lightmaps;
            LightmapData[] lightmaps = new LightmapData[srcLightmaps.Length];

            // make a copy to be safe
            for (int i = 0; i < lightmaps.Length; i++)
            {
                lightmaps[i] = srcLightmaps[i];
            }

            for (int i = 0; i < _lightmapData.Length; i++)
            {
                // The textures go back to _lightmapData, so a later load finds them again.
                _lightmapData[i].lightmap = lightmaps[_lmidxBase + i].lightmapColor;
                _lightmapData[i].shadowmask = lightmaps[_lmidxBase + i].shadowMask;
                if (_lmidxBase + i != 0)//为了编辑时的便利,lm【0】时不释放
                {
                    lightmaps[_lmidxBase + i].lightmapColor = null;


                }
                else
                {
                    lightmaps[_lmidxBase + i].lightmapColor = default_lm;
                }
                // The shadowmask is emptied even for slot 0, where the colour texture is replaced
                // with default_lm.
                lightmaps[_lmidxBase + i].shadowMask = null;
            }
            // Marks the slots as released, so a second call, such as OnDestroy after
            // UpdateBakingState has already unloaded, returns at the first check.
            _lmidxBase = -1;

            LightmapSettings.lightmaps = lightmaps;
            // Resets the mode to NonDirectional, the same value UpdateLightmaps sets.
            LightmapSettings.lightmapsMode = LightmapsMode.NonDirectional;
            if (_autoRelease)
            {
                Resources.UnloadUnusedAssets();
            }

        }

        private void OnDestroy()
        {
            UnloadLMs();
            if (_unloadUnusedLightmaps)
            {
                UnloadUnusedLightmaps();
            }
        }

        /// <summary>
        /// Drops the lightmaps that no mesh entry references and renumbers the rest in order. For
        /// example, with 4 lightmaps and meshes using only 0 and 2, the kept array is [0, 2] and
        /// lmIdx 2 becomes 1. The base resets to -1, so UnloadLMs won't later look for these
        /// lightmaps in the global array.
        /// </summary>
        public void CommitBakedData()
        {
            if (_lightmapData == null || _lightmapData.Length == 0)
            {
                return;
            }
            Dictionary<int, int> _lmIdxMapping = new Dictionary<int, int>();
            List<Lightmap> _newlm = new List<Lightmap>();
            //先去掉未被引用的lightmap
            int _newLmIdx = 0;
            for (var lmIdx = 0; lmIdx < _lightmapData.Length; ++lmIdx)
            {
                for (var j = 0; j < _bakedMesh.Length; ++j)
                {
                    if (_bakedMesh[j].lmIdx == lmIdx)
                    {
                        _lmIdxMapping[lmIdx] = _newLmIdx++;
                        _newlm.Add(_lightmapData[lmIdx]);
                        break;
                    }
                }
            }

            _lightmapData = _newlm.ToArray();
            _lmidxBase = -1;

            for (var j = 0; j < _bakedMesh.Length; ++j)
            {
                int _idx = _bakedMesh[j].lmIdx;
                // The marker values of 65534 and up, and -1, are kept; every other index is looked
                // up in the mapping built by the first pass.
                if (_idx < 65534 && _idx != -1)
                {
                    _bakedMesh[j].lmIdx = _lmIdxMapping[_idx];
                }
            }
        }

        /// <summary>
        /// Passing null clears the stored probes, and UpdateLightProbes then stops retrying without
        /// writing anything.
        /// </summary>
        public void SetLightProbes(LightProbes probes)
        {
            if (probes != null)
            {
                _bakedProbes = probes.bakedProbes;
            }
            else
            {
                _bakedProbes = null;
            }
        }

        /// <summary>
        /// Splits the probe by row (0 is R, 1 is G, 2 is B) into the serialized arrays and applies
        /// it to RenderSettings at once.
        /// </summary>
        public void SetAmbientProbe(SphericalHarmonicsL2 probe)
        {
            for (int i = 0; i < 9; ++i)
            {
                _ambientR[i] = probe[0, i];
                _ambientG[i] = probe[1, i];
                _ambientB[i] = probe[2, i];
            }
            UpdateAmbient();
        }

        /// <summary>
        /// The structs are copied into a new array, so the caller's list can change afterwards
        /// without affecting the stored data.
        /// </summary>
        public void SetMeshBakingData(List<MeshBakingData> mesh_data)
        {
            _bakedMesh = new MeshBakingData[mesh_data.Count];
            for (int i = 0; i < mesh_data.Count; ++i)
            {
                _bakedMesh[i] = mesh_data[i];
            }
        }

        public void SetLightBakingData(List<LightBakingData> lightdatas)
        {
            _bakedLights = new LightBakingData[lightdatas.Count];
            for (int i = 0; i < lightdatas.Count; i++)
            {
                _bakedLights[i] = lightdatas[i];
            }
        }

        /// <summary>
        /// The array reference itself is stored, so when UpdateLightmaps clears texture fields in
        /// play mode, the caller's array changes too.
        /// </summary>
        public void SetLightmapData(Lightmap[] lms)
        {
            _lightmapData = lms;
        }

        /// <summary>
        /// Empties every global lightmap slot, not only this component's. It marks each stored
        /// light as not baked and gives each stored renderer and terrain index 65535 with an
        /// identity scale/offset, then drops the stored arrays. With _lightmapData null, a later
        /// UnloadLMs returns early.
        /// </summary>
        public void ClearBakedData()
        {
            LightmapData[] lightmaps = LightmapSettings.lightmaps;

            if (lightmaps != null)
            {
                for (int i = 0; i < lightmaps.Length; i++)
                {
                    lightmaps[i].lightmapColor = null;
                    lightmaps[i].shadowMask = null;
                }
            }

            LightmapSettings.lightmaps = lightmaps;
            LightmapSettings.lightmapsMode = LightmapsMode.NonDirectional;

            _lightmapData = null;

            if (_bakedLights != null)
            {
                for (int i = 0; i < _bakedLights.Length; ++i)
                {
                    var lb = _bakedLights[i];
                    if (lb.light == null)
                    {
                        continue;
                    }

                    LightBakingOutput lightBakingOutput = lb.light.bakingOutput;
                    lightBakingOutput.isBaked = false;
                    // bakingOutput is a struct value, so the edited copy has to be assigned back
                    // to the light.
                    lb.light.bakingOutput = lightBakingOutput;
                }
            }

            _bakedLights = null;

            if (_bakedMesh != null)
            {
                for (int i = 0; i < _bakedMesh.Length; ++i)
                {
                    var mb = _bakedMesh[i];

                    if (mb.renderer != null)
                    {
                        mb.renderer.lightmapIndex = 65535;
                        mb.renderer.lightmapScaleOffset = new Vector4(1, 1, 0, 0);
                    }

                    if (mb.terrain != null)
                    {
                        mb.terrain.lightmapIndex = 65535;
                        mb.terrain.lightmapScaleOffset = new Vector4(1, 1, 0, 0);
                    }
                }
            }

            _bakedMesh = null;
        }

        /// <summary>
        /// Places this component's lightmaps in LightmapSettings.lightmaps and returns the first
        /// global slot used, or -1 when it has none. With no global lightmaps it starts at 0.
        /// Otherwise it reuses the first run of empty slots long enough to hold them all, extending
        /// past the end when no such run exists.
        /// </summary>
        private int UpdateLightmaps()
        {
            if (_lightmapData == null || _lightmapData.Length == 0)
            {
                return -1;
            }

            LightmapData[] newLightmaps = null;
            int baseOffset = 0;
            if (LightmapSettings.lightmaps == null || LightmapSettings.lightmaps.Length == 0)
            {
                newLightmaps = new LightmapData[_lightmapData.Length];
            }
            else
            {
                int numBlanksAtEnd = 0;
                LightmapData[] originalLightmaps = LightmapSettings.lightmaps;
                int numNeeded = _lightmapData.Length;

                for (var lmIdx = 0; lmIdx < originalLightmaps.Length; ++lmIdx)
                {
                    if (originalLightmaps[lmIdx] == null ||
                        originalLightmaps[lmIdx].lightmapColor == null)
                    {
                        // baseOffset is always one past the last occupied slot seen, so lmIdx -
                        // baseOffset + 1 counts the empties since it. For example, in [A, empty,
                        // B, empty, empty] with 2 needed, the search stops at index 4 with base 3.
                        if (lmIdx - baseOffset + 1 >= numNeeded)
                        {
                            break;
                        }
                    }
                    else
                    {
                        baseOffset = lmIdx + 1;
                    }
                }

                // Counts the trailing empty slots so the new array can leave out those it doesn't
                // need.
                for (var lmIdx = originalLightmaps.Length - 1; lmIdx >= 0; --lmIdx)
                {
                    if (originalLightmaps[lmIdx] == null ||
                        originalLightmaps[lmIdx].lightmapColor == null)
                    {
                        numBlanksAtEnd++;
                    }
                    else
                    {
                        break;
                    }
                }

                int newLightmapsNeeded = baseOffset + _lightmapData.Length;
                // Continuing the example: needed is 3 + 2 = 5 and the occupied prefix is 5 - 2 =
                // 3, so the length is 5. With 3 needed the loop runs to the end and the length
                // becomes 6.
                int newLength = Math.Max(newLightmapsNeeded, originalLightmaps.Length - numBlanksAtEnd);

                newLightmaps = new LightmapData[newLength];

                for (var lmIdx = 0; lmIdx < newLength; ++lmIdx)
                {
                    // Copies only the first newLength entries, so trailing empties beyond the
                    // needed range are dropped.
                    if (lmIdx >= originalLightmaps.Length)
                    {
                        break;
                    }
                    newLightmaps[lmIdx] = originalLightmaps[lmIdx];
                }
            }

            for (var lmIdx = 0; lmIdx < _lightmapData.Length; ++lmIdx)
            {
                Texture2D lightmap = _lightmapData[lmIdx].lightmap;
                Texture2D shadowMask = _lightmapData[lmIdx].shadowmask;

                // A new LightmapData replaces the copied entry rather than editing it, so the
                // object previously in that slot is not changed.
                newLightmaps[lmIdx + baseOffset] = new LightmapData();
                newLightmaps[lmIdx + baseOffset].lightmapColor = lightmap;
                newLightmaps[lmIdx + baseOffset].shadowMask = shadowMask;
                // In play mode the references are cleared so the textures are held only by
                // LightmapSettings and UnloadLMs can release them; UnloadLMs puts them back. In edit
                // mode they stay, so a saved scene keeps its lightmaps.
                if (Application.isPlaying)
                {
                    _lightmapData[lmIdx].lightmap = null;
                    _lightmapData[lmIdx].shadowmask = null;
                }
            }

            LightmapSettings.lightmaps = newLightmaps;
            LightmapSettings.lightmapsMode = LightmapsMode.NonDirectional;
            return baseOffset;
        }

        /// <summary>
        /// Rebuilds the probe from the three channel arrays; UpdateBakingState calls it so the
        /// serialized ambient probe is applied on each load.
        /// </summary>
        public void UpdateAmbient()
        {
            SphericalHarmonicsL2 ambientProbe;
            ambientProbe = new SphericalHarmonicsL2();
            for (int i = 0; i < 9; ++i)
            {
                ambientProbe[0, i] = _ambientR[i];
                ambientProbe[1, i] = _ambientG[i];
                ambientProbe[2, i] = _ambientB[i];
            }
            RenderSettings.ambientProbe = ambientProbe;
        }

        /// <summary>
        /// Overwrites the scene's baked probe coefficients only when the global probe set exists
        /// and holds exactly as many probes as were stored. Having no stored probes, or a count
        /// mismatch, stops the retries.
        /// </summary>
        private void UpdateLightProbes()
        {
            if (_bakedProbes == null || _bakedProbes.Length == 0)
            {
                Debug.Log("no probes in bakeddata");
                _needUpdateLightProbes = false;
                return;
            }
            if (LightmapSettings.lightProbes == null) Debug.Log("no probes in lightmapsseting");
            if (LightmapSettings.lightProbes != null && LightmapSettings.lightProbes.bakedProbes == null) Debug.Log("no probes in lightmapsseting.lightProbes");
            if (_bakedProbes == null || LightmapSettings.lightProbes == null || LightmapSettings.lightProbes.bakedProbes == null)
            {
                return;
            }
            if (_bakedProbes.Length != LightmapSettings.lightProbes.bakedProbes.Length)
            {
                Debug.LogError("BakedData: lightprobe count does not match! " + _bakedProbes.Length + "!=" + LightmapSettings.lightProbes.bakedProbes.Length);
                _needUpdateLightProbes = false;
                return;
            }
            LightmapSettings.lightProbes.bakedProbes = _bakedProbes;
            Debug.Log("BakedData: update lightprobe: " + _bakedProbes.Length);
            _needUpdateLightProbes = false;
        }

        /// <summary>
        /// UnloadLMs runs first so repeated calls don't place a second copy: the textures it puts
        /// back into _lightmapData are the ones UpdateLightmaps then places again, possibly at a
        /// different base.
        /// </summary>
        public void UpdateBakingState()
        {

            UnloadLMs();

            UpdateAmbient();

            UpdateReAtlasingMesh();

            _lmidxBase = UpdateLightmaps();

            if (_bakedLights != null)
            {
                for (int i = 0; i < _bakedLights.Length; ++i)
                {
                    var lb = _bakedLights[i];

                    if (lb.light == null)
                    {
                        continue;
                    }

                    var lightBakingOutput = lb.light.bakingOutput;
                    lightBakingOutput.isBaked = lb.baked;
                    lightBakingOutput.lightmapBakeType = lb.bakeType;

                    // A value of -1 marks a light with no shadowmask channel; it is then stored as
                    // IndirectOnly, whatever mixedLighting was saved.
                    if (lb.shadowmaskChannel != -1)
                    {
                        lightBakingOutput.occlusionMaskChannel = lb.shadowmaskChannel;
                        lightBakingOutput.mixedLightingMode = lb.mixedLighting;
                    }
                    else
                    {
                        lightBakingOutput.occlusionMaskChannel = -1;
                        lightBakingOutput.mixedLightingMode = MixedLightingMode.IndirectOnly;
                    }

                    // probeOcclusionLightIndex keeps the light's current value because
                    // LightBakingData stores none.
                    lightBakingOutput.probeOcclusionLightIndex = lb.light.bakingOutput.probeOcclusionLightIndex;
                    lb.light.bakingOutput = lightBakingOutput;
                }
            }
        }
    }
}

/*
 * Moves and turns Transforms over a set time through integer handles. AddObj registers a Transform
 * and returns a handle; SetMove and SetForward give it a target and a duration and put its entry
 * once into the move list. Update steps each entry not flagged remove through ProcessMove, which
 * flags it when nothing is left to do. Deleted entries are recycled through a free list, and the
 * shared instance exists only after Init.
 */
using UnityEngine;
using System.Collections.Generic;

namespace daldarel
{
    /*
     * 自定义的移动和转向类，方便外部调用，规避Transform的static、viewType等一系列问题
     * 内部完全自己实现动量计算等等，不要掺杂任何外部引擎的实现
     */
    public class ObjMoveMgr
    {
        //只保存当前有移动的东西，一旦移动完成，就直接移除
        private int Id = 1;
        private Dictionary<int, MoveObj> mData = new Dictionary<int, MoveObj>();
        private List<MoveObj> mMoveList = new List<MoveObj>();
        private List<MoveObj> mFreeList = new List<MoveObj>();

        private static ObjMoveMgr _Inst = null;
        public static ObjMoveMgr Inst
        {
            get { return _Inst; }
        }

        public static void Init()
        {
            _Inst = new ObjMoveMgr();
        }

        static Vector3 ShadowOffset = new Vector3(0, 0.1f, 0.1f);

        private class MoveObj
        {
            //目标位置
            public Transform t;
            public Vector3 tarPos;
            public Vector3 tarForward;

            /// <summary>
            /// Remaining seconds of the move and of the turn; both count down by dt, and zero means
            /// idle.
            /// </summary>
            public float posTime;
            public float fTime;
            /// <summary>
            /// True while the entry sits in mMoveList; it keeps SetMove and SetForward from adding
            /// it twice.
            /// </summary>
            public bool dirty;

            public bool remove;

            public Transform shadow;
        }

        MoveObj CreateMo()
        {
            int cnt = mFreeList.Count;
            if (cnt == 0)
            {
                return new MoveObj();
            }
            MoveObj ret = mFreeList[cnt - 1];
            mFreeList.RemoveAt(cnt - 1);
            return ret;
        }

        void FreeMo(MoveObj mo)
        {
            mFreeList.Add(mo);
        }


        //放到打击震屏之前，这样可以保证震屏是相对于真正父物体的
        public void Update(float dt)
        {
            // Once RestRemoveTime passes 2 seconds, entries flagged remove are taken out of the
            // list; needRemove also clears their dirty flag so a later SetMove can add them back.
            RestRemoveTime += dt;
            if (RestRemoveTime > 2.0f)
            {
                tmpList.Clear();
                for (int i = 0; i < mMoveList.Count; ++i)
                {
                    var mo = mMoveList[i];
                    if (needRemove(mo))
                    {
                        tmpList.Add(mo);
                    }
                }
                foreach (var rem in tmpList)
                {
                    mMoveList.Remove(rem);
                }
            }

            for (int i = 0; i < mMoveList.Count; ++i)
            {
                var mo = mMoveList[i];
                if (mo.remove)
                {
                    continue;
                }

                mo.remove = ProcessMove(mo, dt);
            }
        }

        float RestRemoveTime = 0.0f;
        List<MoveObj> tmpList = new List<MoveObj>();
        bool needRemove(MoveObj mo)
        {
            if (!mo.remove)
            {
                return false;
            }
            mo.dirty = false;
            return true;
        }

        bool ProcessMove(MoveObj mo, float dt)
        {
            bool ret = true;
            //有需要转向的话
            if (mo.fTime > 0.01f)
            {
                ret = false;
                // Each step covers dt/fTime of what remains, so the turn ends as fTime runs out;
                // e.g. fTime 0.5 and dt 0.1 turn a fifth of the way.
                float lerpValue = Mathf.Min(1, dt / mo.fTime);
                //时间减少一下
                mo.fTime -= dt;
                var nf = Vector3.Lerp(mo.t.forward, mo.tarForward, lerpValue);
                // A near-zero blend, such as halfway between opposite unit vectors, is skipped,
                // since forward cannot be set from it.
                if (nf.sqrMagnitude > 0.01f)
                {
                    mo.t.forward = nf;
                }
            }

            if (mo.posTime > 0f)
            {
                ret = false;
                Vector3 v;
                // Moving dt/posTime of the remaining distance keeps the speed constant: 10 units
                // over 0.5 s at dt 0.1 move 2 units each step, and a last step shorter than dt
                // snaps to the target.
                if (mo.posTime < dt)
                {
                    mo.posTime = 0f;
                    v = mo.tarPos;
                }
                else
                {
                    //数学公式 (TargetV3 - V3)/ Y帧到达 = V3的移动数值
                    float lerpValue = Mathf.Min(1, dt / mo.posTime);
                    mo.posTime -= dt;
                    v = Vector3.Lerp(mo.t.position, mo.tarPos, lerpValue);
                }
                mo.t.position = v;

                if (mo.shadow != null)
                {
                    mo.shadow.position = v + ShadowOffset;
                }
            }
            // True only when neither a turn nor a move was pending, so the frame that finishes a
            // move still returns false.
            return ret;
        }

        //外部放进来的
        public int AddObj(Transform t)
        {
            // Handles come from a counter starting at 1 and are never reused; a recycled entry's
            // remove flag stays set until SetMove or SetForward clears it.
            var mo = CreateMo();
            mo.t = t;
            // dirty is kept: a reused entry may still sit in the move list, and must not go in twice.
            mo.fTime = 0.0f;
            mo.posTime = 0.0f;
            int ret = Id++;
            mData[ret] = mo;
            return ret;
        }

        public void DelObj(int t)
        {
            MoveObj v;
            if (mData.TryGetValue(t, out v))
            {
                mData.Remove(t);
                v.remove = true;
                v.fTime = 0.0f;
                v.posTime = 0.0f;
                v.shadow = null;
                FreeMo(v);
            }
            else
            {
                Debug.Log("DelObj Failed ");
            }
        }

        public void Stop(int t)
        {
            MoveObj v;
            if (mData.TryGetValue(t, out v) && !v.remove)
            {
                // A dt of 100 makes both blends reach 1, so any pending move or turn finishes at
                // once before the entry is flagged.
                ProcessMove(v, 100f);
                v.remove = true;
                v.fTime = 0.0f;
                v.posTime = 0.0f;
            }
        }

        public void SetShadow(int t, Transform shadow)
        {
            MoveObj v;
            if (mData.TryGetValue(t, out v))
            {
                v.shadow = shadow;
            }
        }

        public void SetMove(int t, float x, float y, float z, float time)
        {
            MoveObj v;
            if (mData.TryGetValue(t, out v))
            {
                v.posTime = time;
                v.tarPos = new Vector3(x, y, z);
                v.remove = false;
                if (!v.dirty)
                {
                    v.dirty = true;
                    mMoveList.Add(v);
                }
            }
        }

        public void SetForward(int t, float x, float y, float z, float time)
        {
            MoveObj v;
            if (mData.TryGetValue(t, out v))
            {
                v.fTime = time;
                v.tarForward = new Vector3(x, y, z);
                v.remove = false;
                if (!v.dirty)
                {
                    v.dirty = true;
                    mMoveList.Add(v);
                }
            }
        }
    }
}

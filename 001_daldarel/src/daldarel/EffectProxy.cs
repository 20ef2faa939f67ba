/*
 * Pools and times lightweight proxy objects that stand in for special effects. Create reuses a
 * pooled proxy or makes a new scene-persistent one, resets its state and gives it a new id. Unless
 * manual destroy is set, Update counts its lifetime down, and OnEnd then detaches it and passes it
 * to EventCenter.AddParticleEnd. SetFXObj places a real effect beside the proxy and links the two;
 * Free hands that effect to EventCenter, then Unload pools or destroys the proxy.
 */
using UnityEngine;
using System.Collections.Generic;
using daldarel.res;

namespace daldarel
{
	/**
	 * Created to destroy special effect. 
	 */
	public class EffectProxy : MonoBehaviour
	{
		private static List<GameObject> pool = new List<GameObject>();

		private static int Guuid = 1;

		public static GameObject Create(bool md, float lifeTime)
		{
			GameObject go = null;
			// Scans from the end so RemoveAt keeps the lower indices valid; entries whose object
			// has been destroyed compare equal to null and are dropped along the way.
			for (int i = pool.Count - 1; i >= 0; i--)
			{
				if (pool[i] != null)
				{
					go = pool[i];
					go.SetActive (true);
					pool.RemoveAt(i);
					break;
				}
				else
				{
					pool.RemoveAt(i);
				}
			}

			if (go == null)
			{
				go = new GameObject("EffectProxy");
				DontDestroyOnLoad (go);
				go.AddComponent<EffectProxy>();
			}

			EffectProxy ep = go.GetComponent<EffectProxy> ();
			ep.manualDestroy = md;
			ep.lastTime = lifeTime;
			ep.fxCtrl = null;
			ep.isFree = false;
			// Pre-increment, so the first id handed out is 2; Unload sets it to -1.
			ep.uuid = (++Guuid);
			ep.isEnd = false;

			return go;
		}

		public static void Clear()
		{
			foreach (GameObject fx in pool) {
				if (fx) {
					GameObject.Destroy (fx);
				}
			}
			pool.Clear ();
		}

		private float lastTime = -1.0f;

		private bool manualDestroy = false;

		private A2EffectControl fxCtrl = null;

		private bool isFree = false;

		private bool isEnd = false;

		private int uuid = 0;

		public void Unload(){
			if (isFree) {
				return;
			}
			isFree = true;
			isEnd = true;
			uuid = -1;
			// The pool holds at most 25 proxies; past that the object is destroyed.
			if (pool.Count < 25) {
				gameObject.SetActive (false);
				pool.Add (gameObject);
				lastTime = -1.0f;
				Transform ct = this.transform;
				ct.localScale = Vector3.one;
				ct.localRotation = Quaternion.identity;
				ct.localPosition = Vector3.zero;
				ct.name = "PooledEffectProxy";
				ct.parent = ResMgr.RecycleBin;
				fxCtrl = null;

			}else{
				GameObject.Destroy(this.gameObject);
			}
		}

		public void Free(){
			if (isFree) {
				return;
			}

			if (isEnd) {
				EventCenter.RemoveParticleEnd (gameObject);
			}

			if (fxCtrl != null) {
				fxCtrl.gameObject.transform.parent = null;
				EventCenter.AddParticleEnd (fxCtrl.gameObject);
				fxCtrl = null;
			}
			Unload ();
		}

		public bool IsActive(){
			return !isFree; 
		}

		public int GetUId(){
			return uuid;
		}

		void Update(){
			if (!manualDestroy) {
				// A negative lastTime, the reset value, means no countdown; OnEnd fires once it
				// drops below zero.
				if (lastTime >=0) {
					lastTime -=Time.deltaTime;
					if (lastTime < 0) {
						OnEnd ();
					}
				}
			}
		}

		public void OnEnd(){
			if (isEnd) {
				return;
			}
			isEnd = true;
			transform.parent = null;
			EventCenter.AddParticleEnd (this.gameObject);
		}

		public void SetFXObj(GameObject fx){

			Transform ct = fx.transform;
			A2EffectControl a2ec = ResUtils.GetOrAddComponent<A2EffectControl> (fx);
			ct.parent = transform.parent;
			ct.localPosition = transform.localPosition;
			ct.localRotation = transform.localRotation;
			ct.localScale = transform.localScale;
			a2ec.lastTime = lastTime;
			a2ec.manualDestroy = manualDestroy;
			fx.SetActive (true);
			a2ec.Reset ();
			a2ec.daye = this;
			fxCtrl = a2ec;
		}
	}
}

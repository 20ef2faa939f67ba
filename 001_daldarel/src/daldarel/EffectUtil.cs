/*
 * Clears every TrailRenderer, and every ParticleSystem with trails enabled, on an object and its
 * children; nothing happens if the object itself is inactive.
 */
using UnityEngine;

namespace daldarel
{
	class EffectUtil
	{
		public static void ClearTrailRenderer(GameObject go_){
			if (go_.activeSelf) {
				TrailRenderer[] tralArr = go_.GetComponentsInChildren<TrailRenderer> ();
				if(tralArr != null && tralArr.Length != 0){
					foreach(TrailRenderer tral in tralArr){
						tral.Clear ();
					}
				}

				ParticleSystem[] psArr = go_.GetComponentsInChildren<ParticleSystem> ();
				foreach (ParticleSystem ps in psArr) {
					if (ps.trails.enabled) {
						ps.Clear ();
					}
				}
			}
		}
	}
}

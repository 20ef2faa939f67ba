using UnityEngine;

namespace daldarel
{
	/// <summary>
	/// Sits on an effect that an EffectProxy drives; times the effect out as the proxy does.
	/// </summary>
	public class A2EffectControl : MonoBehaviour
	{
		public float lastTime = -1.0f;

		public bool manualDestroy = false;

		public EffectProxy daye = null;

		/// <summary>
		/// Restarts the effect with its trails cleared.
		/// </summary>
		public void Reset(){
			EffectUtil.ClearTrailRenderer (gameObject);
		}

		void Update(){
			if (!manualDestroy) {
				if (lastTime >= 0) {
					lastTime -= Time.deltaTime;
					if (lastTime < 0) {
						EventCenter.AddParticleEnd (gameObject);
					}
				}
			}
		}
	}
}

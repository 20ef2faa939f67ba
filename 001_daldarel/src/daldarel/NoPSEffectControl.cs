/*
 * Resets a timer on each enable; DoUpdate adds smoothDeltaTime and returns false once the total
 * exceeds lifeTime.
 */
using UnityEngine;
using daldarel.res;
namespace daldarel
{
	public class NoPSEffectControl : MonoBehaviour
	{
		public float lifeTime = 2f;
		private float curTime;
		#region Mono

		private void OnEnable(){
			curTime = 0.0f;
		}
		#endregion

		public bool DoUpdate(){
			curTime += Time.smoothDeltaTime;
			return curTime <= lifeTime;
		}
	}
}

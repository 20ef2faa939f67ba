using UnityEngine;

namespace daldarel
{
	public class CameraAccelerate : MonoBehaviour {
		public float xEuler = 5f, yEuler = 5f, shakeThreshold = 0.7f, shakeInterval = 2f;

		private float elapse = 0f;
		private float delay = 1f;

		private Vector3 initAcceleration, preAcceleration;
		private Vector3 initEuler, euler;
		private float lastShake = 0f;

		public delegate void OnAccelerateShake();
		public event OnAccelerateShake shakeEvent;

		void Awake() {
			elapse = 0f;
		}

		void Initialize() {
			initAcceleration = preAcceleration = Input.acceleration;
			initEuler = transform.eulerAngles;
			euler.z = initEuler.z; 
			lastShake = 0f;
		}

		void LateUpdate () {
#if UNITY_IOS || UNITY_ANDROID
			if (elapse > delay) {
				Vector3 curAcceleration = Input.acceleration;
				float yAngle = -(curAcceleration.y - initAcceleration.y) * yEuler;
				float xAngle = -(curAcceleration.x - initAcceleration.x) * xEuler;
				euler.x = initEuler.x + yAngle;
				euler.y = initEuler.y + xAngle;
				transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(euler), Time.deltaTime * 5f);

				if (shakeEvent != null) {
					float deltaValue = Mathf.Abs(preAcceleration.x + preAcceleration.y + preAcceleration.z - curAcceleration.x - curAcceleration.y - curAcceleration.z);
					if (deltaValue > shakeThreshold) {
						if (Time.time - lastShake > shakeInterval) {
							shakeEvent();
							lastShake = Time.time;
						}
						if (lastShake == 0f) {
							lastShake = Time.time;
						}
					}
					else {
						lastShake = 0;
					}
				}
				preAcceleration = curAcceleration;
			}
			else {
				elapse += Time.deltaTime;
				if (elapse > delay) {
					Initialize();
				}
			}
#endif
		}
	}
}

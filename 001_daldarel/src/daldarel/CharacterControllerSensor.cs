using UnityEngine;

namespace daldarel
{
	/// <summary>
	/// Turns trigger messages from an object that has a CharacterController into controller events;
	/// a disabled sensor passes none on.
	/// </summary>
	public abstract class CharacterControllerSensor : MonoBehaviour
	{
		void OnTriggerEnter(Collider other){
			if (enabled && other.GetComponent<CharacterController> () != null) {
				OnTriggerControllerEnter (other.gameObject);
			}
		}

		void OnTriggerStay(Collider other){
			if (enabled && other.GetComponent<CharacterController> () != null) {
				OnTriggerControllerStay (other.gameObject);
			}
		}

		void OnTriggerExit(Collider other){
			if (enabled && other.GetComponent<CharacterController> () != null) {
				OnTriggerControllerExit (other.gameObject);
			}
		}

		public abstract void OnTriggerControllerEnter(GameObject go);
		public abstract void OnTriggerControllerStay(GameObject go);
		public abstract void OnTriggerControllerExit(GameObject go);
	}
}

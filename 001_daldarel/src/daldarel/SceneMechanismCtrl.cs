/*
 * Keeps an Animator off until a controller enters the trigger, then turns it on and disables this
 * component; with no Animator assigned, the object is deactivated at Start.
 */
using UnityEngine;

namespace daldarel {
	public class SceneMechanismCtrl : CharacterControllerSensor
	{
		//主控制 - 根据需要暂时不做RigidBody的支持
		public Animator animHost;

		void Start () {
			if (animHost == null) {
				gameObject.SetActive (false);
			} else {
				animHost.enabled = false;
			}
		}

		//Option Function
		public override void OnTriggerControllerEnter(GameObject go) {
			animHost.enabled = true;
			this.enabled = false;
		}
		public override void OnTriggerControllerStay(GameObject go){
		}
		public override void OnTriggerControllerExit(GameObject go){
		}

	}
}

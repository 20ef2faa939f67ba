using UnityEngine;

namespace daldarel
{
	/// <summary>
	/// The camera's follow target: cameraPivot is the point the camera and the mesh batching follow.
	/// </summary>
	public class CameraFollow : MonoBehaviour
	{
		public static CameraFollow Instance = null;

		public Transform cameraPivot;

		void Awake(){
			Instance = this;
		}
	}
}

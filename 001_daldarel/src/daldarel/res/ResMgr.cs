using UnityEngine;

namespace daldarel.res
{
	public static class ResMgr
	{
		static Transform recycleBin = null;

		/// <summary>
		/// An inactive object that lives across scenes, where pooled objects wait.
		/// </summary>
		public static Transform RecycleBin {
			get {
				if (recycleBin == null) {
					GameObject go = new GameObject ("RecycleBin");
					go.SetActive (false);
					Object.DontDestroyOnLoad (go);
					recycleBin = go.transform;
				}
				return recycleBin;
			}
		}

		public static Camera GetUICam(){
			GameObject go = GameObject.Find ("UICamera");
			return go == null ? null : go.GetComponent<Camera> ();
		}

		public static Material GetMaterial(string path){
			return Resources.Load<Material> (path);
		}
	}
}

using UnityEngine;

namespace daldarel.res
{
	public static class ResMgr
	{
		static Transform recycleBin = null;

		/// <summary>
		/// An object that lives across scenes, where pooled objects wait; each is deactivated
		/// before it goes in, so the bin itself stays active for the ones handed out again.
		/// </summary>
		public static Transform RecycleBin {
			get {
				if (recycleBin == null) {
					GameObject go = new GameObject ("RecycleBin");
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

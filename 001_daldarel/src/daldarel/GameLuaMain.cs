using System;
using UnityEngine;
using daldarel.Service;
using Vendor;

namespace daldarel
{
	/// <summary>
	/// The game's start, on the boot object: sets the services going and hands notices to the Lua side.
	/// </summary>
	public class GameLuaMain : MonoBehaviour
	{
		public enum NotifyType
		{
			CHECKRES_EVENT,
			IMG_DOWNLOAD_DONE,
			DRADETEC_EVENT,
		}

		public static GameLuaMain Instance = null;

		/// <summary>
		/// Static hook, assigned from outside, that hands a notice to the Lua side.
		/// </summary>
		public static Action<object[]> OnLuaNotify;

		public string[] bootstrapUrls;

		IVendor vendor;

		void Awake(){
			Instance = this;
			DaldarelGlobal.stageMgr = this;
			Log.Init ();
			ObjMoveMgr.Init ();
			gameObject.AddComponent<ResLoader> ();
			gameObject.AddComponent<ErrorHandler> ();
			vendor = new VendorDradeTec ();
			vendor.init ();
		}

		void Start(){
			CheckResUtil.StartThrowableCoroutine (this, CheckResRoutine.SetBootstrapFromUrl (bootstrapUrls), Log.UnityError);
		}

		void Update(){
			ObjMoveMgr.Inst.Update (Time.deltaTime);
			vendor.update ();
		}

		void OnApplicationQuit(){
			vendor.exit ();
			Log.Close ();
		}

		public void LuaNotify(params object[] args){
			if (OnLuaNotify != null) {
				OnLuaNotify (args);
			} else {
				Log.UnityLine (string.Join (" ", args));
			}
		}
	}
}

using UnityEngine;
using daldarel.Service;

namespace daldarel
{
	/// <summary>
	/// What the game shares across its parts: the start object, the bootstrap and the player's login.
	/// </summary>
	public static class DaldarelGlobal
	{
		public static MonoBehaviour stageMgr = null;

		public static Bootstrap bootCfg = null;

		// Filled by the Lua side after login.
		public static string playerName = null;
		public static string playerUUID = null;

		public static string Branch = null;
		public static string scriptID = null;

		public static string Platform {
			get {
				return Log.GetPlatform (Application.platform);
			}
		}

		public static void SetBootCfg(Bootstrap boot){
			bootCfg = boot;
		}

		public static Camera GetMainCamera(){
			return Camera.main;
		}

		public static int GetPictureQuality(){
			return QualitySettings.GetQualityLevel ();
		}

		public static string GetPlayerName(){
			return playerName;
		}

		public static string GetPlayerUUID(){
			return playerUUID;
		}
	}
}

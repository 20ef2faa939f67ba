using UnityEngine;
using UnityEngine.Rendering;
using daldarel.res;
/*
 * 屏幕分辨率相关功能封装类
 */
namespace daldarel
{
	public class ResolutionMgr
	{
		////////////////////////////降低渲染分辨率////////////////////////////

		// 主摄像机
		private static Camera mainCam = null;
		private static Camera uiCam = null;

		// 渲染纹理
		static RenderTexture renderTexture = null;

		// 指令缓冲
		static CommandBuffer commandBuffer = null;

		// 渲染材质
		static Material material = null;

		// 屏幕四边形
		static Mesh screenQuad = null;

		// 降低分辨率的比例
		static private float sceneScale = 1.0f;
		static bool isInit = false;


		/// <summary>
		/// Captured when the class is first used, so later screen scaling is always based on this
		/// size and not on a size already reduced.
		/// </summary>
		private static int oriScreenWidth = Screen.width;
		private static int oriScreenHeight = Screen.height;

		static float curBriness = -2.0f;


		public static float Scale {
			get {
				return sceneScale;
			}
		}

		public static void Init()
		{
			isInit = true;
			sceneScale = 1.0f;
			mainCam = DaldarelGlobal.GetMainCamera();
			uiCam = ResMgr.GetUICam ();

			commandBuffer = new CommandBuffer();
			commandBuffer.name = "SetResolution";

			material = ResMgr.GetMaterial("Materials/SceneUI");
			CreateScreenQuad();
			GetBrightness ();
		}

		public static void GetBrightness(){
#if UNITY_ANDROID
			AndroidJavaObject activity = new AndroidJavaClass ("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject> ("currentActivity");
			curBriness = activity.Call<AndroidJavaObject> ("getWindow").Call<AndroidJavaObject> ("getAttributes").Get<float> ("screenBrightness");
#endif
		}




		static void CreateScreenQuad()
		{
			if (screenQuad == null && uiCam != null)
			{
				screenQuad = new Mesh();

				Vector3[] vertices = new Vector3[4];

				// Vertices are placed on the UI camera's far plane so the quad covers the whole
				// view behind any UI.
				float depth = uiCam.farClipPlane;

				vertices[0] = uiCam.ScreenToWorldPoint(new Vector3(0, 0, depth));
				vertices[1] = uiCam.ScreenToWorldPoint(new Vector3(0, uiCam.pixelHeight, depth));
				vertices[2] = uiCam.ScreenToWorldPoint(new Vector3(uiCam.pixelWidth, uiCam.pixelHeight, depth));
				vertices[3] = uiCam.ScreenToWorldPoint(new Vector3(uiCam.pixelWidth, 0, depth));

				Vector2[] uvs = new Vector2[4];

				uvs[0] = new Vector2(0, 0);
				uvs[1] = new Vector2(0, 1);
				uvs[2] = new Vector2(1, 1);
				uvs[3] = new Vector2(1, 0);

				screenQuad.vertices = vertices;
				screenQuad.uv = uvs;

				int[] indices = new int[6];

				indices[0] = 0;
				indices[1] = 1;
				indices[2] = 2;
				indices[3] = 2;
				indices[4] = 3;
				indices[5] = 0;

				screenQuad.triangles = indices;
			}
		}

		public static void SetSceneResolution(float scale)
		{
			if (!isInit) {
				Init ();
			}
			// Only scales in (0, 1.01] are used; anything else is ignored.
			if (scale <= 0f || scale > 1.01) {
				return;
			}

			if (sceneScale == scale)
				return;

			// UI摄像机在初始化之后才创建时，在这里取得并生成四边形
			if (uiCam == null) {
				uiCam = ResMgr.GetUICam ();
				CreateScreenQuad ();
			}
			// 设置渲染纹理的缩放比例
			if (mainCam == null || uiCam == null || material == null )
			{
				return;
			}
			// The unscaled camera size is recorded once, so repeated calls scale from the full
			// size and not from each other.
			if (OldSize.x == 0) {
				OldSize = new Vector2 (mainCam.pixelWidth, mainCam.pixelHeight);
			}
			sceneScale = scale;

			if (scale == 1.0f)
			{
				// 重置渲染纹理
				ResetSceneResolution();
			}
			else
			{
				// 设置渲染纹理

				// 先移除旧的指令缓冲和渲染纹理
				ResetSceneResolution();

				// 计算渲染纹理的大小
				int width = (int)(OldSize.x * scale);
				int height = (int)(OldSize.y * scale);

				// 重新获得渲染纹理
				renderTexture = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);

				// 设置目标纹理
				mainCam.targetTexture = renderTexture;

				// 设置材质主纹理
				material.SetTexture("_MainTex", renderTexture);

				// 渲染纹理到屏幕
				commandBuffer.DrawMesh(screenQuad, Matrix4x4.identity, material);

				// 加入摄像机渲染之后的处理

				uiCam.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, commandBuffer);
			}
		}

		// 重置主摄像机的渲染纹理
		static void ResetSceneResolution()
		{
			// 释放渲染纹理
			if (renderTexture != null)
			{
				// The camera target is released before the texture, so the camera never renders
				// into a released texture.
				mainCam.targetTexture = null;
				uiCam.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, commandBuffer);
				commandBuffer.Clear();

				RenderTexture.ReleaseTemporary(renderTexture);
				renderTexture = null;
			}
		}

		static Vector2 OldSize = new Vector2 (0f, 0f);

		public static void SetScreenResolution(float scale)
		{
			if (!isInit) {
				Init ();
			}
			if (scale <= 0f || scale > 1.01) {
				return;
			}


			int width = (int)(oriScreenWidth * scale);
			int height = (int)(oriScreenHeight * scale);

			// Always requests full screen mode.
			Screen.SetResolution(width, height, true);
		}

		static bool isEmulator = false;
		public static bool IsEmulator(){
			return false;
		}

		public static void SetScreenBrightness(float brightness){
			if (!isInit) {
				Init ();
			}
#if UNITY_ANDROID
			SetBrightnessAndroid (brightness);
#elif UNITY_IOS
			SetBrightnessIOS (brightness);
#endif
		}



		public static void ResetBrightness(){
			SetScreenBrightness (curBriness);
		}

		static void SetBrightnessAndroid(float brightness) {  
			// Window attributes have to be changed on the Android UI thread, so the change is
			// posted with runOnUiThread.
			AndroidJavaObject activity = new AndroidJavaClass ("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject> ("currentActivity");
			activity.Call ("runOnUiThread", new AndroidJavaRunnable (() => {
				AndroidJavaObject window = activity.Call<AndroidJavaObject> ("getWindow");
				AndroidJavaObject attributes = window.Call<AndroidJavaObject> ("getAttributes");
				attributes.Set<float> ("screenBrightness", brightness);
				window.Call ("setAttributes", attributes);
			}));
		}


		/// <summary>
		/// IOS 设置屏幕亮度 （0.0 -- 1.0）
		/// </summary>
		/// <param name="brightness">亮度(0.0~1.0)</param>
		static void SetBrightnessIOS(float brightness)
		{
		}
	}
}

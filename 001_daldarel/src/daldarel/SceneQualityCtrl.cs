/*
 * On Awake, destroys the object if the picture quality level is below hideQualityLevel, else keeps
 * it active and records the level; with the default 2, levels 0 and 1 remove it.
 */
using UnityEngine;

namespace daldarel
{
	public class SceneQualityCtrl : MonoBehaviour
	{
		public int hideQualityLevel = 2;

		int curQualityLevel = -1;

		void Awake()
		{
			OnQualityChange();
		}

		void OnDestroy()
		{
		}

		void OnQualityChange()
		{
			int level = DaldarelGlobal.GetPictureQuality();

			bool isShow = level >= hideQualityLevel;
			if (!isShow)
			{
				gameObject.SetActive(isShow);
				Destroy(gameObject);
				return;
			}

			if (level == curQualityLevel)
			{
				return;
			}

			curQualityLevel = level;

			if (isShow != gameObject.activeSelf)
			{
				gameObject.SetActive(isShow);
			}

		}
	}
}

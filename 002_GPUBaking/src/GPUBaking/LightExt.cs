/*
 * Converts a Light's intensity between Unity's value and the value held in Intensity, based on the
 * light type and, for spot lights, the cone angle. OnEnable and UpdateFromUnity read Unity's
 * intensity into Intensity, and Apply writes the converted value back. The two conversions are
 * exact inverses for each handled type, and other types pass through unchanged.
 */
using UnityEngine;
namespace GPUBaking
{
    [ExecuteInEditMode]
    [AddComponentMenu("GPUBaking/LightExt")]
    public class LightExt : MonoBehaviour
    {
        /// <summary>
        /// Edited directly and pushed to the Light by Apply; for example, a point light with Unity
        /// intensity 1 reads as 4π·π ≈ 39.48 here.
        /// </summary>
        public float Intensity;

        private Light _lightCom;

        /// <summary>
        /// Caches GetComponent&lt;Light&gt;; if the object has no Light, the cache stays null and
        /// the lookup runs again on each access.
        /// </summary>
        private Light LightComponent
        {
            get
            {
                if (_lightCom == null)
                {
                    _lightCom = GetComponent<Light>();
                }
                return _lightCom;
            }
        }

        private float LumenToWatt(float lumen)
        {
            return lumen;
        }

        private float WattToLumen(float w)
        {
            return w;
        }

        /// <summary>
        /// Divides by the solid angle the light covers, 4π for a point light or 2π(1 − cos
        /// half-angle) for a spot, and then by π. Directional lights get only the 1/π. LumenToWatt
        /// returns its input, so it adds no factor. For example, a 90° spot with Intensity 100
        /// gives 100 / 1.840 / π ≈ 17.30.
        /// </summary>
        private float ToUnityIntensity(float value)
        {
            float lumen_to_mw = 1.0f / Mathf.PI;
            LightType light_type = GetLightType();

            switch (light_type)
            {
                case LightType.Directional:
                    {
                        value *= lumen_to_mw;
                        break;
                    }
                case LightType.Point:
                    {
                        value = LumenToWatt(value / (4.0f * Mathf.PI));
                        value *= lumen_to_mw;
                        break;
                    }
                case LightType.Spot:
                    {
                        float outer_angl = LightComponent.spotAngle;

                        // spotAngle is the full cone angle in degrees, so it is halved and
                        // converted to radians before the cosine.
                        float cos_outer = Mathf.Cos(outer_angl * Mathf.Deg2Rad * 0.5f);

                        value = LumenToWatt(value / 2.0f / Mathf.PI / (1.0f - cos_outer));
                        value *= lumen_to_mw;
                        break;
                    }
                case LightType.Rectangle:
                    {
                        value = LumenToWatt(value / Mathf.PI);//rect area light use diffuse exitance
                        break;
                    }
                case LightType.Disc:
                    {
                        value = LumenToWatt(value / Mathf.PI);//disc area light use diffuse exitance
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return value;
        }

        /// <summary>
        /// Multiplies by the same factors ToUnityIntensity divides by, so calling Apply right after
        /// UpdateFromUnity leaves the Light's intensity unchanged up to float rounding.
        /// </summary>
        private float FromUnityIntensity(float value)
        {
            float mw_to_lumen = Mathf.PI;
            LightType light_type = GetLightType();

            switch (light_type)
            {
                case LightType.Directional:
                    {
                        value *= mw_to_lumen;
                        break;
                    }
                case LightType.Point:
                    {
                        value = WattToLumen(value * (4.0f * Mathf.PI));
                        value *= mw_to_lumen;
                        break;
                    }
                case LightType.Spot:
                    {
                        float outer_angl = LightComponent.spotAngle;

                        float cos_outer = Mathf.Cos(outer_angl * Mathf.Deg2Rad * 0.5f);

                        value = WattToLumen(value * 2.0f * Mathf.PI * (1.0f - cos_outer));

                        value *= mw_to_lumen;
                        break;
                    }
                case LightType.Rectangle:
                    {
                        value = WattToLumen(value * Mathf.PI);//rect area light use diffuse exitance
                        break;
                    }
                case LightType.Disc:
                    {
                        value = WattToLumen(value * Mathf.PI);//disc area light use diffuse exitance
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return value;
        }

        void Update()
        {

        }

        void OnEnable()
        {
            // Any value set in Intensity while the component was disabled is overwritten here from
            // the Light.
            Intensity = FromUnityIntensity(LightComponent.intensity);
        }

        public void UpdateFromUnity()
        {
            Intensity = FromUnityIntensity(LightComponent.intensity);
        }

        public void Apply()
        {
            LightComponent.intensity = ToUnityIntensity(Intensity);
        }

        public LightType GetLightType()
        {
            return LightComponent.type;
        }

    }
}

using LitJson;

namespace daldarel
{
	/// <summary>
	/// The bootstrap configuration fetched at start, kept with the app version that asked for it.
	/// </summary>
	public class Bootstrap
	{
		public JsonData data;
		public string appVersion;

		/// <summary>
		/// Throws on text that is not a JSON object.
		/// </summary>
		public static Bootstrap CreateFromJson(string json, string appVersion)
		{
			JsonData data = JsonMapper.ToObject (json);
			if (!data.IsObject) {
				throw new JsonException ("bootstrap is not a JSON object");
			}
			return new Bootstrap { data = data, appVersion = appVersion };
		}
	}
}

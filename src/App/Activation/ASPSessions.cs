using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using App.Activation;

#region Enums

/// <summary>
/// The settings panel shows each member by its Display Name, which is a key looked up in the
/// Strings resources, so each new member needs a matching key there.
/// </summary>
[TypeConverter(typeof(EnumDisplayConverter))]
public enum SessionTimeZone
{
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_Chart")]
	Chart,
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_NewYork")]
	NewYork,
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_Chicago")]
	Chicago,
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_London")]
	London,
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_Frankfurt")]
	Frankfurt,
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_Tokyo")]
	Tokyo,
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_Sydney")]
	Sydney,
	[Display(ResourceType = typeof(Strings), Name = "E_TZ_Utc")]
	Utc
}

#endregion

namespace App.Activation
{
	internal static class SessionConstants
	{
		internal const string SessionStoreName = "ASPSessions";
		internal const string EncodedBlob = "RUNTMSAAAAAM3Jh1aEsd0rHHWKu3dCtLhmGBbYVythhR+Zuzi0s/6W1eviyRGi0x/gQxDRoxEyU9yRfV6sm/51BeI2dinRKM";
		internal const string EncodedDigest = "sXXP12S+A4A6viDleGASmfTSAWHDj7nGD9VzRy5BoCQ=";
	}
}

// Stand-in for HandyControl.Tools.ConfigHelper (not the real library): keeps the UI language and
// makes it the current UI culture.
using System.Globalization;

namespace HandyControl.Tools;

public class ConfigHelper
{
    public static ConfigHelper Instance { get; } = new();

    public string Lang { get; private set; } = CultureInfo.CurrentUICulture.Name;

    public void SetLang(string lang)
    {
        var culture = CultureInfo.GetCultureInfo(lang);
        Lang = lang;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}

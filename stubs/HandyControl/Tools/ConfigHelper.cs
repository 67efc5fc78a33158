// Stand-in for HandyControl.Tools.ConfigHelper (not the real library): keeps HandyControl's own UI
// language; the process culture, which App.OnStartup chose, is left as it is.
using System.Globalization;

namespace HandyControl.Tools;

public class ConfigHelper
{
    public static ConfigHelper Instance { get; } = new();

    public string Lang { get; private set; } = CultureInfo.CurrentUICulture.Name;

    public void SetLang(string lang) => Lang = lang;
}

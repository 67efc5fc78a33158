/*
 * Reads and writes per-user registry values: a string switch named Enable under
 * SOFTWARE\APP\Series\Part, and an ObroLio.exe entry under the FEATURE_BROWSER_EMULATION
 * feature-control key, which Create builds level by level and seeds with 11001. IsPartEnable
 * reports the saved Enable string when present and otherwise the emulation value, and it treats
 * only "0" as disabled. Registry errors are shown in a message box rather than thrown.
 */
using Microsoft.Win32;
using System;

namespace ObroLio.Resources.Helper
{
    public class RegCurrentUser
    {
        public const string InitEnable = "0"; // 0开启  1禁用
        /// <summary>
        /// Writes "1" for true and "0" for false, so IsPartEnable then returns the same bool;
        /// PartEnable(true) stores "1" and IsPartEnable() returns true.
        /// </summary>
        public static void PartEnable(bool bFalse)
        {
            try
            {
                // Opened writable; when it is absent, the emulation keys are prepared first and
                // the part key is then created along with any missing parent keys.
                RegistryKey? key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\APP\\Series\\Part", true);
                if (key == null)
                {
                    // Create builds the browser-emulation path, not this key, so this key is
                    // created here when missing.
                    Create();
                    key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\APP\\Series\\Part");
                }

                if (key == null)
                    return;

                if (bFalse == true)
                {
                    key.SetValue("Enable", "1");
                }
                else
                {
                    key.SetValue("Enable", "0");
                }
                key.Close();
            }
            catch (Exception e)
            {
                // On any exception the message is shown and nothing further is written.
                System.Windows.MessageBox.Show(e.Message);
            }
        }

        public static bool IsPartEnable()
        {
            string value;
            try
            {
                // Opened writable because a missing ObroLio.exe value is written below.
                RegistryKey? system = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", true);
                if (system == null)
                {
                    Create();
                    system = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", true);
                }

                if (IsRegeditKeyExist(system!, "ObroLio.exe"))
                {
                    // The stored value may be numeric, and ToString turns 11001 into "11001",
                    // which is not "0" and so reads as enabled.
                    value = system!.GetValue("ObroLio.exe")!.ToString()!;
                }
                else
                {
                    system!.SetValue("ObroLio.exe", 11001);
                    value = "11001";
                }
                system!.Close();

                // The Enable value that PartEnable saved decides; until one is saved, the
                // emulation value above stands.
                RegistryKey? part = Registry.CurrentUser.OpenSubKey("SOFTWARE\\APP\\Series\\Part");
                // Opened read-only; a missing key or value leaves the emulation result in place.
                if (part?.GetValue("Enable") is object saved)
                    value = saved.ToString()!;
                part?.Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                // Falls back to "0", so any failure reads as disabled.
                value = "0";
            }
            // Any other string, such as "1" or "11001", returns true.
            if (value == "0")
                return false;
            else
                return true;
        }

        /// <summary>
        /// Opens each level writable from SOFTWARE down to FEATURE_BROWSER_EMULATION, creating any
        /// that is missing, then adds ObroLio.exe = 11001 only when that value is absent; an
        /// existing value stays unchanged.
        /// </summary>
        public static void Create()
        {
            string str = "";
            try
            {
                RegistryKey system = Registry.CurrentUser;
                RegistryKey? root = Registry.CurrentUser.OpenSubKey("SOFTWARE",true);
                if (root == null)
                {
                    root = system.CreateSubKey("SOFTWARE");
                }
                RegistryKey? microsoft = root!.OpenSubKey("Microsoft", true);
                if (microsoft == null)
                {
                    microsoft = root.CreateSubKey("Microsoft");
                }
                RegistryKey? Internet = microsoft!.OpenSubKey("Internet Explorer", true);
                if (Internet == null)
                {
                    Internet = microsoft.CreateSubKey("Internet Explorer");
                }
                RegistryKey? main = Internet!.OpenSubKey("Main", true);
                if (main == null)
                {
                    main = Internet.CreateSubKey("Main");
                }
                RegistryKey? FeatureControl = main!.OpenSubKey("FeatureControl", true);
                if (FeatureControl == null)
                {
                    FeatureControl = main.CreateSubKey("FeatureControl");
                }
                RegistryKey? FEATURE_BROWSER_EMULATION = FeatureControl!.OpenSubKey("FEATURE_BROWSER_EMULATION", true);
                if (FEATURE_BROWSER_EMULATION == null)
                {
                    FEATURE_BROWSER_EMULATION = FeatureControl.CreateSubKey("FEATURE_BROWSER_EMULATION");
                }

                if (IsRegeditKeyExist(FEATURE_BROWSER_EMULATION!, "ObroLio.exe"))
                {
                    str = FEATURE_BROWSER_EMULATION!.GetValue("ObroLio.exe")!.ToString()!;
                }
                else
                {
                    if (str == "")
                    {
                        FEATURE_BROWSER_EMULATION!.SetValue("ObroLio.exe", 11001);
                    }
                    str = InitEnable;
                }
                FEATURE_BROWSER_EMULATION!.Close();
                FeatureControl!.Close();
                main!.Close();
                Internet!.Close();
                microsoft!.Close();
                root!.Close();
                system.Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// 判断指定注册表项中是否存在指定键
        private static bool IsRegeditKeyExist(RegistryKey RegBoot, string RegKeyName)
        {
            // Checks value names, not subkey names, using an exact ordinal string comparison.
            var name = RegBoot.GetValueNames();
            foreach (string KeyName in name)
            {
                if (KeyName == RegKeyName) return true;
            }
            return false;
        }
        private static bool IsRegeditItemExist(RegistryKey RegBoot, string ItemName)
        {
            // A name without a backslash is looked up among the key's value names. Otherwise the
            // first segment opens a subkey and the rest is rejoined and checked recursively, so
            // "A\B\C" opens A and checks "B\C", then opens B and looks for value C.
            if (ItemName.IndexOf("\\") <= -1)
            {
                var name = RegBoot.GetValueNames();
                foreach (string item in name)
                {
                    if (item == ItemName) return true;
                }
                return false;
            }
            else
            {
                string[] Item = ItemName.Split('\\');
                RegistryKey key = RegBoot.OpenSubKey(Item[0])!;
                string ItemSubName = "";
                for (int i = 1; i < Item.Length; i++)
                {
                    ItemSubName += Item[i];
                    if (i != Item.Length - 1)
                    {
                        ItemSubName += "\\";
                    }
                }
                return IsRegeditItemExist(key, ItemSubName);
            }
        }
    }
}

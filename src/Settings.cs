/*
 * Keeps two per-user boolean preferences through .NET application settings, read and written by
 * key; changes stay in memory until Save is called on an instance.
 */
using System.Configuration;

namespace TaldeZo
{
    /// <summary>
    /// 用户偏好：主题与猫猫主题开关，按用户保存，重启后沿用。
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        // 未保存过时为浅色
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool LightMode
        {
            get { return (bool)this["LightMode"]; }
            set { this["LightMode"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool NekoTheme
        {
            get { return (bool)this["NekoTheme"]; }
            set { this["NekoTheme"] = value; }
        }
    }
}

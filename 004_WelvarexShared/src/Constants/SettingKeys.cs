/*
 * Defines string constants used as keys, namespaced by dotted prefixes such as ui, mail and
 * notifications.
 */
namespace Welvarex.Shared.Constants;

public static class SettingKeys
{
	public const string Theme = "ui.theme";
	/// <summary>
	/// The version suffix is part of the key text, so changing it yields a different key that no
	/// longer matches anything stored under the old one.
	/// </summary>
	public const string LayoutPreset = "ui.layout.preset.v2";
	public const string LayoutState = "ui.layout.state.v2";
	public const string OpenTabs = "ui.tabs.v1";
	public const string LoadExternalImages = "mail.loadExternalImages";
	public const string MailDarkMode = "mail.darkMode";
	public const string NotificationsEnabled = "notifications.enabled";
	public const string NotificationConfig = "notifications.config.v1";
	public const string NotificationHostAutostart = "notifications.host.autostart";
	public const string WindowState = "ui.window.state";
	public const string FirstRunDone = "ui.firstRunDone";
}

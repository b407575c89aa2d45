using System.Text.Json.Serialization;

namespace VelviRo.Core.Models;

/// <summary>
/// One persisted hotkey profile, as stored in hotkey_profiles.json.
/// </summary>
public sealed class HotkeyProfile
{
	/// <summary>
	/// Profiles are matched by Id, not by Name, so two profiles may share a name.
	/// </summary>
	public Guid Id { get; set; } = Guid.NewGuid();
	public string Name { get; set; } = "Default";
	public int KeyCode { get; set; }
	public int Modifiers { get; set; }
	public string? Language { get; set; }
	public string? ModelId { get; set; }

	/// <summary>
	/// "Ctrl+Win+Space" rendering for the UI. The friendly key name comes from
	/// <see cref="HotkeyChord.KeyName"/>.
	/// </summary>
	[JsonIgnore]
	public string HotkeyDescription
	{
		get
		{
			var parts = new List<string>();
			if ((Modifiers & HotkeyChord.Ctrl) != 0) parts.Add("Ctrl");
			if ((Modifiers & HotkeyChord.Alt) != 0) parts.Add("Alt");
			if ((Modifiers & HotkeyChord.Shift) != 0) parts.Add("Shift");
			if ((Modifiers & HotkeyChord.Win) != 0) parts.Add("Win");
			// The key name is always non-empty because KeyName falls back to a hex label, so the
			// string never ends with "+".
			parts.Add(KeyCodeToString(KeyCode));
			// This joins with "+" and no spaces, unlike HotkeyChord.Format's " + ", so the two
			// strings for the same chord are not equal.
			return string.Join("+", parts);
		}
	}

	private static string KeyCodeToString(int keyCode)
	{
		return HotkeyChord.KeyName(keyCode);
	}
}

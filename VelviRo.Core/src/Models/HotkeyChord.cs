using System.Collections.Generic;
using VelviRo.Core.Platform;

namespace VelviRo.Core.Models;

/// <summary>
/// Shared chord logic between the legacy <c>WM_HOTKEY</c>-based hotkeys
/// (<see cref="HotkeyProfile"/>) and the <see cref="HotkeyRegistration"/> model: which
/// modifier combination a hook sees depends on which physical side of the modifiers was
/// pressed, and the same "try it with Ctrl added" redundancy exists on both paths.
/// </summary>
public static class HotkeyChord
{
	/// <summary>Generic modifier bits — identical to <c>RegisterHotKey</c>'s.</summary>
	public const int Alt = 0x0001;
	public const int Ctrl = 0x0002;
	public const int Shift = 0x0004;
	public const int Win = 0x0008;

	/// <summary>Generic virtual-key codes.</summary>
	public const int VkShift = 0x10;
	public const int VkControl = 0x11;
	public const int VkMenu = 0x12;

	/// <summary>Left/right-specific virtual-key codes.</summary>
	public const int VkLShift = 0xA0;
	public const int VkRShift = 0xA1;
	public const int VkLControl = 0xA2;
	public const int VkRControl = 0xA3;
	public const int VkLMenu = 0xA4;
	public const int VkRMenu = 0xA5;
	public const int VkLWin = 0x5B;
	public const int VkRWin = 0x5C;

	/// <summary>
	/// Whether <paramref name="vk"/> is a modifier key itself (not a key that can be <i>the
	/// trigger</i> of a chord).
	/// </summary>
	public static bool IsModifierKey(int vk)
		=> vk == VkShift || vk == VkControl || vk == VkMenu || vk == VkLWin || vk == VkRWin
		   || (vk >= VkLShift && vk <= VkRMenu);

	/// <summary>
	/// Builds the modifier bits from the current key state. AltGr arrives as Right-Alt plus
	/// Left-Ctrl; when exactly that combination is down, Ctrl is dropped so the chord reads
	/// as Alt alone.
	/// </summary>
	public static int ModifiersFromKeyState(System.Func<int, bool> isDown)
	{
		// The predicate is called once for each virtual key checked, so it must answer for the
		// current key state without side effects.
		System.ArgumentNullException.ThrowIfNull(isDown);

		// Each modifier counts as down if either side or the generic code reports it, so a caller
		// that fills in only the generic codes still gets the right bits.
		var alt = isDown(VkLMenu) || isDown(VkRMenu) || isDown(VkMenu);
		var ctrl = isDown(VkLControl) || isDown(VkRControl) || isDown(VkControl);
		var shift = isDown(VkLShift) || isDown(VkRShift) || isDown(VkShift);
		// Win has no generic virtual-key code, so only the two sides are checked.
		var win = isDown(VkLWin) || isDown(VkRWin);

		// AltGr reaches the hook as Right-Alt plus Left-Ctrl. Ctrl is cleared only when exactly
		// that pair is down, so a chord where the user really holds Left-Alt or Right-Ctrl as well
		// keeps its Ctrl bit.
		if (isDown(VkRMenu) && !isDown(VkLMenu) && isDown(VkLControl) && !isDown(VkRControl))
			ctrl = false;

		return (alt ? Alt : 0) | (ctrl ? Ctrl : 0) | (shift ? Shift : 0) | (win ? Win : 0);
	}

	/// <summary>
	/// Alternate modifier sets to try WITH the same key — just "Ctrl added" for a chord that
	/// asks for Alt but not Ctrl, since some keyboards/layouts deliver "Alt" as Ctrl+Alt
	/// (the AltGr artifact).
	/// </summary>
	public static IReadOnlyList<int> AlternateModifiers(int modifiers)
	{
		// Only ever exactly "Alt without Ctrl asking" gets this redundancy.
		var altWithoutCtrl = (modifiers & Alt) != 0 && (modifiers & Ctrl) == 0;
		// Ctrl+Alt+X is tried as a fallback for Alt+X; a chord that already asks for Ctrl, or has
		// no Alt, gets an empty list instead.
		return altWithoutCtrl ? [modifiers | Ctrl] : System.Array.Empty<int>();
	}

	/// <summary>
	/// Builds the <see cref="HotkeyRegistration"/> for a chord — <see cref="AlternateModifiers"/>
	/// is wired in ONCE here, so no caller can forget the Ctrl+Alt fallback.
	/// </summary>
	public static HotkeyRegistration Registration(string id, int keyCode, int modifiers)
		=> new(id, keyCode, modifiers) { AlsoModifiers = AlternateModifiers(modifiers) };

	/// <summary>
	/// Formats a chord as <c>"Ctrl + Alt + Space"</c>; with <paramref name="spoken"/> set,
	/// the punctuation keys get speakable names (<c>"Ctrl + Alt + Period"</c>).
	/// </summary>
	public static string Format(int keyCode, int modifiers, bool spoken = false)
	{
		// Modifiers are always listed as Ctrl, Alt, Shift, Win, in that order, whatever order they
		// were pressed in, so the same chord always formats to the same string.
		var parts = new List<string>(5);
		if ((modifiers & Ctrl) != 0) parts.Add("Ctrl");
		if ((modifiers & Alt) != 0) parts.Add("Alt");
		if ((modifiers & Shift) != 0) parts.Add("Shift");
		if ((modifiers & Win) != 0) parts.Add("Win");
		parts.Add(KeyName(keyCode, spoken));
		return string.Join(" + ", parts);
	}

	/// <summary>Friendly name of a VK code; a virtual key with no sensible name falls back to its hex code.</summary>
	public static string KeyName(int vk, bool spoken = false)
	{
		// Spoken names apply only to the OEM punctuation keys; every other key keeps its normal
		// name.
		if (spoken && SpokenPunctuation(vk) is { } name) return name;
		// Letter and digit virtual-key codes equal their uppercase ASCII characters, so the cast
		// gives the printed name directly.
		if (vk is >= 'A' and <= 'Z' or >= '0' and <= '9') return ((char)vk).ToString();
		// F1 is 0x70, so subtracting 0x6F gives the number: 0x87 - 0x6F = 24, which is F24.
		if (vk >= 0x70 && vk <= 0x87) return $"F{vk - 0x6F}";          // F1..F24
		if (vk >= 0x60 && vk <= 0x69) return $"Num {vk - 0x60}";       // Numpad0..9
		return vk switch
		{
			0x20      => "Space",
			0x1B      => "Escape",
			0x0D      => "Enter",
			0x09      => "Tab",
			0x08      => "Backspace",
			0x2D      => "Insert",
			0x2E      => "Delete",
			0x24      => "Home",
			0x23      => "End",
			0x21      => "Page Up",
			0x22      => "Page Down",
			0x25      => "Left",
			0x26      => "Up",
			0x27      => "Right",
			0x28      => "Down",
			0x13      => "Pause",
			0x14      => "Caps Lock",
			0x2C      => "Print Screen",
			0x91      => "Scroll Lock",
			0x6A      => "Num *",
			0x6B      => "Num +",
			0x6D      => "Num -",
			0x6E      => "Num .",
			0x6F      => "Num /",
			0xBA      => ";",
			0xBB      => "=",
			0xBC      => ",",
			0xBD      => "-",
			0xBE      => ".",
			0xBF      => "/",
			0xC0      => "`",
			0xDB      => "[",
			0xDC      => "\\",
			0xDD      => "]",
			0xDE      => "'",
			0xE2      => @"\ (extra key)", // OEM_102, the additional backslash-area key.
			_         => $"Key 0x{vk:X2}",
		};
	}

	/// <summary>
	/// Speakable names of the OEM punctuation keys: "Ctrl + Alt + Period" can be read aloud,
	/// "Ctrl + Alt + ." cannot.
	/// </summary>
	private static string? SpokenPunctuation(int vk) => vk switch
	{
		0xBA      => "Semicolon",
		0xBB      => "Equals",
		0xBC      => "Comma",
		0xBD      => "Minus",
		0xBE      => "Period",
		0xBF      => "Slash",
		0xC0      => "Backtick",
		0xDB      => "Left Bracket",
		0xDC      => "Backslash",
		0xDD      => "Right Bracket",
		0xDE      => "Quote",
		_         => null,
	};

	/// <summary>
	/// Whether the chord is a bare text key with no modifiers held — a bare
	/// letter/number/space/punctuation key would type into every focused window.
	/// </summary>
	public static bool IsBareTextKey(int vk, int modifiers) =>
		modifiers == 0 && vk is
			(>= 0x41 and <= 0x5A)   // A-Z
			or (>= 0x30 and <= 0x39) // 0-9
			or 0x20                  // Space
			or (>= 0xBA and <= 0xE2) // OEM punctuation range, up to OEM_102
			or (>= 0x60 and <= 0x6F); // numpad: 0-9 * + - . /
}

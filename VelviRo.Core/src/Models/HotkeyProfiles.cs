using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

/// <summary>
/// hotkey_profiles.json's read/write side: named hotkey profiles and the active one.
/// </summary>
public sealed partial class HotkeyProfiles : ObservableObject
{
	private readonly ILogger<HotkeyProfiles> _logger;
	private readonly string _profilesFilePath;

	[ObservableProperty]
	private List<HotkeyProfile> _profiles = [];

	[ObservableProperty]
	private Guid? _activeProfileId;

	/// <summary>
	/// The profile whose id is <see cref="ActiveProfileId"/>; null when it points at nothing.
	/// </summary>
	public HotkeyProfile? ActiveProfile
		=> Profiles.FirstOrDefault(p => p.Id == ActiveProfileId);

	// A damaged hotkey_profiles.json that could not be safely set aside disables saves for
	// the rest of the session, so the file on disk is not overwritten.
	private readonly SaveGuard _saveGuard = new();

	/// <summary>
	/// Why saves are disabled, if they are.
	/// </summary>
	public string? SavesDisabledReason => _saveGuard.DisabledReason;

	/// <summary>
	/// Raised whenever <see cref="ActiveProfileId"/> changes through
	/// <see cref="SetActiveProfile"/> OR the active profile itself is
	/// updated through <see cref="UpdateProfile"/> — a change to an ALREADY-active profile
	/// (rebound hotkey, new language) doesn't alter <see cref="ActiveProfileId"/>, but the
	/// rest of the app still must see it.
	/// </summary>
	public event EventHandler? ActiveProfileChanged;

	public HotkeyProfiles(ILogger<HotkeyProfiles> logger, string? profilesFilePathOverride = null)
	{
		_logger = logger;

		if (profilesFilePathOverride is not null)
		{
			_profilesFilePath = profilesFilePathOverride;
			Directory.CreateDirectory(Path.GetDirectoryName(_profilesFilePath)!);
		}
		else
		{
			var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			// With no override, the file lives in a "Lesskeys" folder under local application
			// data, and the folder is created if it does not exist.
			var velviRoDirectory = Path.Combine(appDataPath, "Lesskeys");
			Directory.CreateDirectory(velviRoDirectory);
			_profilesFilePath = Path.Combine(velviRoDirectory, "hotkey_profiles.json");
		}

		LoadProfiles();

		// This runs after LoadProfiles, so a missing or discarded file gets the Alt+Space default,
		// and the default is saved if saves are allowed.
		if (Profiles.Count == 0)
			CreateDefaultProfile();

		// A profile id loaded from disk may point at nothing — fall back to the first
		// profile so the UI always has something to show.
		if (ActiveProfileId is null || !Profiles.Any(p => p.Id == ActiveProfileId))
			ActiveProfileId = Profiles.FirstOrDefault()?.Id;
	}

	public void AddProfile(string name, int keyCode, int modifiers, string? language = null, string? modelId = null)
	{
		var profile = new HotkeyProfile
		{
			Name = name,
			KeyCode = keyCode,
			Modifiers = modifiers,
			Language = language,
			ModelId = modelId
		};

		Profiles.Add(profile);
		SaveProfiles();
	}

	public void UpdateProfile(HotkeyProfile profile)
	{
		var index = Profiles.FindIndex(p => p.Id == profile.Id);
		if (index >= 0)
		{
			// The caller's instance replaces the stored one, so later edits to that object change
			// the live profile without another save.
			Profiles[index] = profile;
			SaveProfiles();

			// A profile whose hotkey/modifiers/language/model just changed while IT is the
			// active one must be re-applied immediately.
			if (profile.Id == ActiveProfileId)
				ActiveProfileChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public void DeleteProfile(HotkeyProfile profile)
	{
		// The profile is removed before the fallback is chosen, so the new active profile is never
		// the one being deleted; it is null when the list becomes empty.
		Profiles.RemoveAll(p => p.Id == profile.Id);
		if (ActiveProfileId == profile.Id)
			SetActiveProfile(Profiles.FirstOrDefault());

		SaveProfiles();
	}

	public void SetActiveProfile(HotkeyProfile? profile)
	{
		ActiveProfileId = profile?.Id;
		// The event fires even when the id does not change, and it fires before the save, so
		// listeners react even if the save is refused or fails.
		ActiveProfileChanged?.Invoke(this, EventArgs.Empty);
		SaveProfiles();
	}

	/// <summary>
	/// Which named profile (if any) owns this KeyCode+Modifiers chord.
	/// </summary>
	public HotkeyProfile? FindProfileForHotkey(int keyCode, int modifiers)
		=> Profiles.FirstOrDefault(p => p.KeyCode == keyCode && p.Modifiers == modifiers);

	private void LoadProfiles()
	{
		var outcome = JsonPersistence.LoadObjectGuarded<HotkeyProfilesData>(_profilesFilePath);
		switch (outcome.Status)
		{
			case LoadStatus.Missing:
				return;
			case LoadStatus.Loaded:
			case LoadStatus.Partial:
				if (outcome.Status == LoadStatus.Partial)
					_logger.LogWarning(
						"hotkey_profiles.json: partially recovered ({Reason}) - original copied to {Backup}",
						outcome.Reason, outcome.QuarantinePath ?? "(copy failed)");
				// A partial recovery still enables saves, so the next save replaces the file with
				// the recovered data; only the quarantined copy keeps the original.
				_saveGuard.Enable();
				var loaded = outcome.Value;
				if (loaded is not null)
				{
					// A null profile list in the file is read as empty, which makes the
					// constructor create the default profile.
					Profiles = loaded.Profiles ?? [];
					ActiveProfileId = loaded.ActiveProfileId;
				}
				return;
		}

		if (outcome.SavesUnsafe)
		{
			// On this path Profiles stays empty, so the constructor builds a default profile, but
			// that default is never written over the protected file.
			_saveGuard.Disable(outcome.Reason ?? outcome.Status.ToString());
			_logger.LogWarning(
				"hotkey_profiles.json {Status} ({Reason}) - saves are DISABLED this session to protect the file; copy kept at {Quarantine}",
				outcome.Status, outcome.Reason, outcome.QuarantinePath ?? "(none)");
			return;
		}

		// The known-bad file is moved aside and saves work normally this session.
		_logger.LogWarning(
			"hotkey_profiles.json {Status} ({Reason}) - damaged file moved to {Quarantine}; the default profile is recreated",
			outcome.Status, outcome.Reason, outcome.QuarantinePath);
	}

	private void SaveProfiles()
	{
		// Once saves are disabled this process stays memory-only.
		if (!_saveGuard.Allow(reason => _logger.LogWarning(
			"hotkey_profiles.json: save REFUSED - {Reason}. Profile changes are kept in memory only this session.", reason)))
			return;

		try
		{
			var data = new HotkeyProfilesData
			{
				Profiles = Profiles,
				ActiveProfileId = ActiveProfileId
			};

			// Any exception is logged and swallowed, so callers never see a failed write and the
			// in-memory state runs ahead of the file.
			JsonPersistence.Save(_profilesFilePath, data, s_writeOptions);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to save hotkey profiles");
		}
	}

	private void CreateDefaultProfile()
	{
		var defaultProfile = new HotkeyProfile
		{
			Name = "Default",
			KeyCode = 0x20, // Space bar
			Modifiers = 0x0001, // Alt
			Language = "auto"
		};

		Profiles = [defaultProfile];
		ActiveProfileId = defaultProfile.Id;
		SaveProfiles();
	}

	// hotkey_profiles.json is written indented; everything else uses System.Text.Json defaults.
	private static readonly JsonSerializerOptions s_writeOptions = new()
	{
		WriteIndented = true
	};

	private sealed class HotkeyProfilesData
	{
		public List<HotkeyProfile> Profiles { get; set; } = [];
		public Guid? ActiveProfileId { get; set; }
	}
}

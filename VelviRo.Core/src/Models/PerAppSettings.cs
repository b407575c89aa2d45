using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models
{
    /// <summary>
    /// One rule per program, matched to the foreground process by ProcessName without regard to
    /// case; each nullable field falls back to the global setting when null.
    /// </summary>
    public sealed class AppSpecificSettings
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string ProcessName { get; set; } = string.Empty;
        public string AppName { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        /// <summary>ASR language override for this app; null = use the global language.</summary>
        public string? Language { get; set; }
        /// <summary>ASR model override for this app; null = use the global model.</summary>
        public string? ModelId { get; set; }
        /// <summary>Auto-paste override for this app; null = use the global behavior.</summary>
        public bool? AutoInsertText { get; set; }
        /// <summary>Prompt context override for this app; null = global.</summary>
        public string? PromptContext { get; set; }
    }

    public sealed partial class PerAppSettings : ObservableObject
    {
        private readonly ILogger<PerAppSettings> _logger;
        private readonly string _settingsFilePath;

        [ObservableProperty]
        private List<AppSpecificSettings> _appSettings = new();

        [ObservableProperty]
        private bool _isEnabled = true;

        // Options are identical on every save - allocating them per call cost more garbage than the save itself.
        private static readonly JsonSerializerOptions s_writeOptions = new() { WriteIndented = true };

        // Damaged-file backstop for this list.
        private readonly SaveGuard _saveGuard = new();

        public PerAppSettings(ILogger<PerAppSettings> logger, string? settingsFilePathOverride = null)
        {
            _logger = logger;
            if (settingsFilePathOverride != null)
            {
                _settingsFilePath = settingsFilePathOverride;
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);
            }
            else
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elrirex");
                Directory.CreateDirectory(folder);
                _settingsFilePath = Path.Combine(folder, "per_app_settings.json");
            }

            LoadSettings();
        }

        /// <summary>
        /// Returns null when the whole feature is off or the matching rule is disabled, so callers
        /// then use the global settings.
        /// </summary>
        public AppSpecificSettings? GetSettingsForApp(string processName)
        {
            if (!IsEnabled) return null;
            return AppSettings.FirstOrDefault(s => s.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase) && s.IsEnabled);
        }
        
        /// <summary>
        /// Unlike GetSettingsForApp, this ignores both the feature switch and the rule's IsEnabled
        /// flag.
        /// </summary>
        public AppSpecificSettings? GetSettings(string processName)
        {
            // Return settings regardless of IsEnabled for UI display
            return AppSettings.FirstOrDefault(s => s.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces by process name rather than Id, so at most one rule per process survives, even
        /// when the incoming Id differs.
        /// </summary>
        public void AddOrUpdateSettings(AppSpecificSettings settings)
        {
            // Remove existing settings for this process name
            AppSettings.RemoveAll(s => s.ProcessName.Equals(settings.ProcessName, StringComparison.OrdinalIgnoreCase));
            
            // Add new settings
            AppSettings.Add(settings);
            SaveSettings();
        }

        /// <summary>
        /// Matches by Id; an unknown Id is ignored and nothing is saved.
        /// </summary>
        public void UpdateSettings(AppSpecificSettings settings)
        {
            var index = AppSettings.FindIndex(s => s.Id == settings.Id);
            if (index >= 0)
            {
                AppSettings[index] = settings;
                SaveSettings();
            }
        }

        /// <summary>
        /// An Id that is not in the list still triggers a save of the unchanged list.
        /// </summary>
        public void DeleteSettings(AppSpecificSettings settings)
        {
            AppSettings.RemoveAll(s => s.Id == settings.Id);
            SaveSettings();
        }

        /// <summary>Null when saves are allowed; otherwise why they are off.</summary>
        public string? SavesDisabledReason => _saveGuard.DisabledReason;

        /// <summary>
        /// Runs from the constructor, so a missing file simply leaves the list empty and saves stay
        /// allowed.
        /// </summary>
        private void LoadSettings()
        {
            // An unreadable per_app_settings.json is quarantined instead of silently dropping every rule.
            var outcome = JsonPersistence.LoadListGuarded<AppSpecificSettings>(_settingsFilePath);

            switch (outcome.Status)
            {
                case LoadStatus.Missing:
                    return;
                // Loaded and Partial share this path; only Partial is logged, because entries
                // were dropped.
                case LoadStatus.Loaded:
                case LoadStatus.Partial:
                    if (outcome.Status == LoadStatus.Partial)
                    {
                        _logger.LogWarning(
                            "per_app_settings.json: kept {Kept} entries, dropped {Dropped} unreadable - original copied to {Backup}",
                            outcome.Value.Count, outcome.DroppedCount, outcome.QuarantinePath ?? "(copy failed)");
                    }
                    // Saves are enabled before Migrate runs, since Migrate may save straight away.
                    _saveGuard.Enable();
                    // A null RawJson becomes an empty string, which makes JsonDocument.Parse
                    // throw; Migrate then logs the failure and keeps the loaded list.
                    AppSettings = Migrate(outcome.RawJson ?? string.Empty, outcome.Value);
                    break;
                default:
                    // When the file could not be moved aside, writing would overwrite the only
                    // copy, so saves stay off for this session.
                    if (outcome.SavesUnsafe)
                    {
                        _saveGuard.Disable(outcome.Reason ?? outcome.Status.ToString());
                        _logger.LogWarning(
                            "per_app_settings.json {Status} ({Reason}) - saves are DISABLED this session to protect the file; copy kept at {Quarantine}",
                            outcome.Status, outcome.Reason, outcome.QuarantinePath ?? "(none)");
                    }
                    else
                    {
                        _logger.LogWarning(
                            "per_app_settings.json {Status} ({Reason}) - damaged file moved to {Quarantine}; per-app rules start empty",
                            outcome.Status, outcome.Reason, outcome.QuarantinePath);
                    }
                    break;
            }
        }

        /// <summary>
        /// Carries legacy <c>LanguageOverride</c>/<c>ModelIdOverride</c> values into
        /// <see cref="AppSpecificSettings.Language"/>/<see cref="AppSpecificSettings.ModelId"/> so saved
        /// per-app rules survive the schema change. Operates on the original file content: the model's extra
        /// properties are ignored on deserialization, so the raw JSON is the only migration source.
        /// </summary>
        private List<AppSpecificSettings> Migrate(string json, List<AppSpecificSettings> loaded)
        {
            var changed = false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return loaded;
                // Raw elements are paired with loaded entries by position. An element the loader
                // dropped as unreadable is skipped the same way here, so a partial load still
                // pairs each entry with its own element; extra raw elements are ignored.
                var i = 0;
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    if (i >= loaded.Count) break;
                    try { if (el.Deserialize<AppSpecificSettings>() is null) continue; }
                    catch (Exception e) when (e is JsonException or NotSupportedException) { continue; }
                    var s = loaded[i++];
                    // A value already present under the new name wins over the legacy one, so
                    // migration is idempotent across restarts.
                    if (s.Language == null && el.TryGetProperty("LanguageOverride", out var lang) && lang.ValueKind == JsonValueKind.String)
                    {
                        s.Language = lang.GetString();
                        changed = true;
                    }
                    if (s.ModelId == null && el.TryGetProperty("ModelIdOverride", out var model) && model.ValueKind == JsonValueKind.String)
                    {
                        s.ModelId = model.GetString();
                        changed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Per-app settings migration skipped");
                return loaded;
            }

            if (changed)
            {
                _logger.LogInformation("Migrated per-app settings from the legacy page schema");
                // Assigning through the property raises PropertyChanged even though the list is
                // changed in place.
                AppSettings = loaded; // raise the change notification before persisting
                SaveSettings();
            }
            return loaded;
        }

        private void SaveSettings()
        {
            // When saves are disabled, edits stay in memory and the refusal is logged with its
            // reason.
            if (!_saveGuard.Allow(reason => _logger.LogWarning(
                    "per_app_settings.json: save REFUSED - {Reason}. Per-app edits are kept in memory only this session.", reason)))
            {
                return;
            }

            // A failed write is logged and swallowed, so callers never see a save exception.
            try
            {
                JsonPersistence.Save(_settingsFilePath, AppSettings, s_writeOptions);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save per-app settings");
            }
        }
    }
}

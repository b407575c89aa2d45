/*
 * Turns every audio endpoint notification from NAudio's device enumerator into one parameterless
 * DevicesChanged event. Start registers this object as the enumerator's callback. Stop unregisters
 * it and can be followed by another Start. Dispose stops and then releases the enumerator for
 * good. Two flags track whether the callback is registered and whether the object is disposed, so
 * a repeated Start, Stop or Dispose does nothing extra.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace VelviRo.Platform.Windows;

/// <summary>
/// Coalesces audio-device-change notifications (plug/unplug, state change, add/remove, default change) into a single event.
///
/// Treats every notification as "devices may have changed" rather than distinguishing state - the consumer's check is cheap and
/// idempotent, so over-firing is harmless while a missed change could pin audio to a dead device.
/// </summary>
public sealed class AudioDeviceWatcher : IMMNotificationClient, IDisposable
{
    public event EventHandler? DevicesChanged;

    /// <summary>
    /// A single enumerator lives as long as the watcher because the callback registration belongs
    /// to it; it is disposed only in Dispose.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();

    private bool _registered;
    private bool _disposed;

    /// <summary>Starts listening. Calling more than once has no effect.</summary>
    public void Start()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AudioDeviceWatcher));
        if (_registered) return;
        _enumerator.RegisterEndpointNotificationCallback(this);
        _registered = true;
    }

    /// <summary>
    /// Stops listening, but reversibly - the watcher can be started again. Does nothing when not started.
    /// </summary>
    public void Stop()
    {
        if (!_registered) return;
        try
        {
            _enumerator.UnregisterEndpointNotificationCallback(this);
        }
        catch
        {
            // The enumerator is already gone - there is nothing left to unsubscribe from.
        }

        // Cleared even when unregistering threw, so a later Start registers again instead of
        // returning early.
        _registered = false;
    }

    /// <summary>Stops listening and releases the enumerator. The watcher cannot be restarted afterwards.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set before Stop runs, so a second Dispose returns at once and Start throws from here on.
        _disposed = true;
        Stop();
        _enumerator.Dispose();
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    public void OnDeviceAdded(string deviceId) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    public void OnDeviceRemoved(string deviceId) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId) => DevicesChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Property changes raise nothing, so a device rename or format change alone never fires
    /// DevicesChanged.
    /// </summary>
    public void OnPropertyValueChanged(string deviceId, PropertyKey key) { /* not needed for device-presence changes */ }
}

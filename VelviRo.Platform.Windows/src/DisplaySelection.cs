namespace VelviRo.Platform.Windows;

/// <summary>How a display is named where space is short.</summary>
public static class DisplaySelection
{
    /// <summary>The monitor's name without its size and primary note: "Display 2 (2560x1440)" gives "Display 2".</summary>
    public static string ShortName(ScreenRecorder.MonitorInfo monitor)
    {
        int cut = monitor.Name.IndexOf(" (", StringComparison.Ordinal);
        return cut > 0 ? monitor.Name[..cut] : monitor.Name;
    }
}

using System.Media;

namespace TalleTro.ScannerApp.Services;

/// <summary>
/// Service for audio feedback during barcode scanning operations.
/// </summary>
public static class SoundService
{
    /// <summary>
    /// Static, so disabling sound silences every caller in the process.
    /// </summary>
    private static bool _soundEnabled = true;

    public static bool SoundEnabled 
    { 
        get => _soundEnabled; 
        set => _soundEnabled = value;
    }

    public static void PlaySuccess()
    {
        if (!_soundEnabled) return;
        // Playback failures are swallowed so audio problems never interrupt a scan. A failed sound
        // simply plays nothing.
        try
        {
            SystemSounds.Beep.Play();
        }
        catch
        {
            // Ignore audio errors in background processes
        }
    }

    public static void PlayError()
    {
        if (!_soundEnabled) return;
        try
        {
            SystemSounds.Hand.Play();
        }
        catch
        {
            // Ignore audio errors in background processes
        }
    }

    public static void PlayWarning()
    {
        if (!_soundEnabled) return;
        try
        {
            SystemSounds.Exclamation.Play();
        }
        catch
        {
            // Ignore audio errors in background processes
        }
    }
}

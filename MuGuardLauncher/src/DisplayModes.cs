using System.Runtime.InteropServices;

namespace MuGuard.Launcher;

/// <summary>The resolutions the display offers, for the settings dialog.</summary>
internal static class DisplayModes
{
    public static IReadOnlyList<Size> GetResolutions()
    {
        var sizes = new List<Size>();
        try
        {
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            for (var i = 0; EnumDisplaySettings(null, i, ref mode); i++)
            {
                sizes.Add(new Size(mode.PelsWidth, mode.PelsHeight));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No Windows display driver to ask (Mono elsewhere): the screens' own sizes.
            sizes.AddRange(Screen.AllScreens.Select(s => s.Bounds.Size));
        }
        return sizes.Distinct().OrderBy(s => s.Width).ThenBy(s => s.Height).ToArray();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNumber, ref DevMode mode);

    /// <summary>DEVMODEW, in its display form.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TrueTypeOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
}

/*
 * Reads two facts about the Windows display through user32 calls: the primary monitor's current
 * resolution and the description string of the primary display adapter. QueryCurrent fills a
 * DEVMODEW-shaped struct through EnumDisplaySettingsW and turns its width and height into a
 * DisplayResolution. DetectWrappedName asks EnumDisplayDevicesW for adapters by index until the
 * call fails, and stops at the first one both attached to the desktop and primary. Each struct
 * must have its Size set before every call, and its field order and fixed string lengths must
 * match the Win32 layout, since it is marshalled sequentially.
 */
using System.Runtime.InteropServices;
using OBRANOR.Launcher.Settings;

namespace OBRANOR.Launcher.Processes;

/// <summary>The primary monitor's current mode.</summary>
public static class PrimaryDisplay
{
    /// <summary>
    /// The Win32 ENUM_CURRENT_SETTINGS value: it asks for the mode in use now, not an entry of the
    /// mode list.
    /// </summary>
    private const int EnumCurrentSettings = -1;

    /// <summary>The primary monitor's resolution in native pixels, whatever the desktop scaling.</summary>
    /// <exception cref="PlatformNotSupportedException">Not on Windows.</exception>
    public static DisplayResolution QueryCurrent()
    {
        // user32.dll exists only on Windows, so the check must come before any native call.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The primary display can only be read on Windows.");

        // Size is the marshalled size, not the managed one; it tells the API which structure
        // version it got. DriverExtra stays 0, so no driver bytes are expected after it.
        var mode = new DisplayDeviceMode { Size = (ushort)Marshal.SizeOf<DisplayDeviceMode>() };
        // The display mode is reported in physical pixels, unlike the DPI-scaled screen metrics.
        if (!NativeMethods.EnumDisplaySettingsW(null, EnumCurrentSettings, ref mode))
            throw new InvalidOperationException("The primary display mode cannot be read.");
        // Both fields are uint; casting to int keeps any real resolution unchanged.
        return new DisplayResolution((int)mode.PelsWidth, (int)mode.PelsHeight);
    }

    /// <summary>The display fields of the Win32 DEVMODEW structure.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayDeviceMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public ushort SpecVersion;
        public ushort DriverVersion;
        public ushort Size;
        public ushort DriverExtra;
        public uint Fields;
        /// <summary>
        /// These four fields take the place of the printer settings in the DEVMODEW union, and they
        /// use the same 16 bytes, so every later field's offset still lines up.
        /// </summary>
        public int PositionX;
        public int PositionY;
        public uint DisplayOrientation;
        public uint DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel;
        public uint PelsWidth;
        public uint PelsHeight;
        public uint DisplayFlags;
        public uint DisplayFrequency;
        public uint IcmMethod;
        public uint IcmIntent;
        public uint MediaType;
        public uint DitherType;
        public uint Reserved1;
        public uint Reserved2;
        public uint PanningWidth;
        public uint PanningHeight;
    }
}

/// <summary>The display adapter the client's graphics wrapper runs on.</summary>
public static class InstalledVideoCard
{
    /// <summary>
    /// The Win32 DISPLAY_DEVICE_ATTACHED_TO_DESKTOP and DISPLAY_DEVICE_PRIMARY_DEVICE state bits.
    /// </summary>
    private const uint AttachedToDesktop = 0x1;
    private const uint PrimaryDevice = 0x4;

    /// <summary>The primary display adapter's name, or null when it cannot be read or not on Windows.</summary>
    public static string? DetectWrappedName()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // A null device name with index numbering lists adapters, not the monitors of one adapter.
        var device = new DisplayDevice { Size = (uint)Marshal.SizeOf<DisplayDevice>() };
        // The call returns false once the index is past the last adapter, and that ends the loop.
        for (uint index = 0; NativeMethods.EnumDisplayDevicesW(null, index, ref device, 0); index++)
        {
            // Both bits must be set: StateFlags 0x5 matches, while 0x1 (an attached but secondary
            // adapter) does not.
            if ((device.StateFlags & (AttachedToDesktop | PrimaryDevice)) == (AttachedToDesktop | PrimaryDevice))
                return string.IsNullOrWhiteSpace(device.DeviceString) ? null : device.DeviceString.Trim();
            // The struct is rebuilt so that Size is set again and no strings from the last adapter
            // carry over.
            device = new DisplayDevice { Size = (uint)Marshal.SizeOf<DisplayDevice>() };
        }

        return null;
    }

    /// <summary>The Win32 DISPLAY_DEVICEW structure.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayDevice
    {
        /// <summary>
        /// Unlike DEVMODEW, here Size is the first field.
        /// </summary>
        public uint Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }
}

/// <summary>The user32 calls the display queries make.</summary>
internal static class NativeMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplaySettingsW(string? deviceName, int modeNumber,
        ref PrimaryDisplay.DisplayDeviceMode mode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumDisplayDevicesW(string? device, uint deviceNumber,
        ref InstalledVideoCard.DisplayDevice displayDevice, uint flags);
}

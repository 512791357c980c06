/*
 * Reads the NVENC API version that the installed NVIDIA driver supports and uses it to decide
 * whether the H.264 compatibility encoder or the legacy API path is needed. DriverApiVersion
 * returns null whenever the driver library or its export cannot be used. Required and LegacyApi
 * compare that version against 13.0 and 12.1, and Explain turns the driver's version-mismatch
 * message into localized advice.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Cydario.Core.Media;

/// <summary>H.264 NVENC 接口版本匹配：驱动支持的 NVENC 接口版本过旧时改用兼容编码器 <c>h264_nvenc_compat</c>，
/// 并把驱动版本不符的诊断信息解释给用户。</summary>
public static class NvencCompatibility
{
    /// <summary>驱动报的 NVENC 接口版本（<c>NvEncodeAPIGetMaxSupportedVersion</c> 解包），读不到（无 NVENC 驱动 / 跨架构进程）→ null。</summary>
    public static Version? DriverApiVersion()
    {
        // Zero marks "not loaded", so the finally block frees only a library that was actually
        // loaded.
        var library = nint.Zero;
        try
        {
            // A missing DLL or missing export returns null through TryLoad or TryGetExport rather
            // than throwing.
            if (!NativeLibrary.TryLoad(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvEncodeAPI64.dll"),
                    out library)
                || !NativeLibrary.TryGetExport(
                    library, "NvEncodeAPIGetMaxSupportedVersion", out var handle)) return null;
            var getMaxSupportedVersion = Marshal.GetDelegateForFunctionPointer<GetMaxSupportedVersion>(handle);
            // The packed value holds the major version above the low 4 bits and the minor version
            // in them. For example, 0xC1 (193) becomes 12.1. A non-zero status code yields null.
            return getMaxSupportedVersion(out var version) == 0 ? new((int)version >>> 4, (int)version & 0xF) : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException) { return null; }
        finally { if (library != nint.Zero) NativeLibrary.Free(library); }
    }

    /// <summary>需改用兼容编码器：选的是兼容档，或选的是 h264_nvenc 而驱动 NVENC 接口版本早于 13.0。</summary>
    public static bool Required(string? encoder, Version? driverApi)
        => encoder == "h264_nvenc_compat" || (encoder == "h264_nvenc" && driverApi is not null && driverApi < new Version(13, 0));

    /// <summary>驱动 NVENC 接口版本早于 12.1 时需走旧版接口。</summary>
    public static bool LegacyApi(Version? driverApi) => driverApi is not null && driverApi < new Version(12, 1);

    /// <summary>把兼容档换回 h264_nvenc，其余选择原样返回。</summary>
    public static string HardwareEncoder(string selection) => selection == "h264_nvenc_compat" ? "h264_nvenc" : selection;

    /// <summary>解释驱动报告 “Driver does not support the required nvenc API version. Required: X.Y Found: A.B”；其它诊断 → null。</summary>
    public static string? Explain(string diagnostic)
    {
        // Any diagnostic without this phrase gets null, so callers can fall back to their own
        // message.
        if (!diagnostic.Contains("Driver does not support the required nvenc API version",
                StringComparison.OrdinalIgnoreCase)) return null;
        // Group 1 is the required version and group 2 is the found version.
        var found = Regex.Match(diagnostic, @"Required:\s*(\d+\.\d+)\s+Found:\s*(\d+\.\d+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The arguments are passed swapped: {0} receives the found version and {1} the required
        // one. If the numbers cannot be parsed, a generic localized message is used.
        return found.Success
            ? Localization.F("NVIDIA 驱动仅支持 NVENC {0}，当前引擎需要 {1}。请更新适用于该显卡的驱动，或检测并选择其他可用的硬件编码器。",
                found.Groups[2].Value, found.Groups[1].Value)
            : Localization.T("NVIDIA 显卡驱动与编码引擎不兼容，请更新适用于该显卡的驱动后重试。");
    }

    /// <summary>
    /// This is the signature the export is bound to. It returns a status where 0 means success and
    /// writes the packed version through the out parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetMaxSupportedVersion(out uint version);
}

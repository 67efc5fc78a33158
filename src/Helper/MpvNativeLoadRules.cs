/*
 * Holds LoadLibraryEx search flags for libmpv and helpers that locate the bundled Vulkan loader
 * beside it or check installer project text for it.
 */
using System.IO;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Windows DLL search rules for loading libmpv.
/// </summary>
public static class MpvNativeLoadRules
{
    /// <summary>
    /// These are the Windows values of LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR and
    /// LOAD_LIBRARY_SEARCH_SYSTEM32.
    /// </summary>
    public const uint LoadLibrarySearchDllLoadDir = 0x00000100;
    public const uint LoadLibrarySearchSystem32 = 0x00000800;

    /// <summary>Search the loaded DLL's directory and System32 only.</summary>
    public const uint LibMpvLoadFlags = LoadLibrarySearchDllLoadDir | LoadLibrarySearchSystem32;

    public const string BundledVulkanLoaderFileName = "vulkan-1.dll";

    public static string BundledVulkanLoaderRelativePath =>
        Path.Combine("libmpv", BundledVulkanLoaderFileName);

    public static bool SearchesLoadedDllDirectory(uint flags) => (flags & LoadLibrarySearchDllLoadDir) != 0;

    public static bool SearchesSystem32(uint flags) => (flags & LoadLibrarySearchSystem32) != 0;

    /// <summary>Full path to bundled vulkan-1.dll beside libmpv-2.dll.</summary>
    public static string ResolveBundledVulkanPath(string libmpvDllPath)
    {
        // A blank path, or one with no directory part, yields the bare file name. For example,
        // "C:\app\libmpv\libmpv-2.dll" gives "C:\app\libmpv\vulkan-1.dll".
        if (string.IsNullOrWhiteSpace(libmpvDllPath))
            return BundledVulkanLoaderFileName;

        var dir = Path.GetDirectoryName(libmpvDllPath);
        return string.IsNullOrEmpty(dir)
            ? BundledVulkanLoaderFileName
            : Path.Combine(dir, BundledVulkanLoaderFileName);
    }

    /// <summary>Whether the installer project text includes the bundled libmpv\vulkan-1.dll.</summary>
    public static bool InstallerProjectIncludesBundledVulkan(string installerProjectText)
    {
        if (string.IsNullOrWhiteSpace(installerProjectText))
            return false;

        // Doubled backslashes are collapsed so escaped paths in the project text match the
        // single-separator needle. The comparison ignores case.
        var normalized = installerProjectText.Replace(@"\\", @"\", StringComparison.Ordinal);
        var needle = Path.Combine("libmpv", BundledVulkanLoaderFileName);
        return normalized.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}

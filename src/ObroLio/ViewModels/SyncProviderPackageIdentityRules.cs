using System;
using System.Collections.Generic;

namespace ObroLio.ViewModels;

/// <summary>
/// Tells which installed packages are this product's, when looking for the packaged sync engine.
/// </summary>
internal static class SyncProviderPackageIdentityRules
{
    public const string ProductPackageName = "ObroLio";

    /// <summary>
    /// The product's package name, bare or behind a publisher prefix ("Publisher.ObroLio"), in
    /// any case.
    /// </summary>
    public static bool IsProductPackageName(string packageName)
    {
        if (string.IsNullOrWhiteSpace(packageName))
            return false;

        return string.Equals(packageName, ProductPackageName, StringComparison.OrdinalIgnoreCase)
               || packageName.EndsWith("." + ProductPackageName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the running package's own family is known by name; a publisher id cannot be guessed,
    /// so an unpackaged host gets none and its caller falls back to the product-name search.
    /// </summary>
    public static IEnumerable<string> FamilyNamesToQuery(string runtimeFamilyName)
    {
        return string.IsNullOrWhiteSpace(runtimeFamilyName)
            ? Array.Empty<string>()
            : new[] { runtimeFamilyName };
    }
}

/*
 * Reduces a "numerator/denominator" string to lowest terms by searching for the largest common
 * divisor.
 */
namespace ObroLio.Resources.Helper;

internal static class MathHelper
{
    /// <summary>
    /// The first tuple element holds the signed reduced numerator and the second the reduced
    /// denominator, or null when that is 1. For example, "-6/8" gives (-3, 4) and "6/3" gives (2,
    /// null).
    /// </summary>
    public static (int denominator, int? numerator) Reduce(this string fraction)
    {
        if (string.IsNullOrWhiteSpace(fraction))
        {
            throw new InvalidOperationException("The fraction value is null or empty.");
        }

        var parts = fraction.Split('/');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var numerator)
            || !int.TryParse(parts[1], out var denominator)
            || denominator == 0)
        {
            throw new InvalidOperationException("The following fraction '" + fraction + "' has an incorrect format.");
        }

        // The result is negative when exactly one part is negative. Math.Abs throws
        // OverflowException for int.MinValue.
        var isNegative = numerator >= 0 ^ denominator >= 0;
        var absNumerator = Math.Abs(numerator);
        var absDenominator = Math.Abs(denominator);
        var divisor = CalculateGreatestCommonDenominator(absNumerator, absDenominator);

        var reducedNumerator = absNumerator / divisor;
        var signedNumerator = isNegative ? -reducedNumerator : reducedNumerator;
        var reducedDenominator = absDenominator / divisor;

        return reducedDenominator != 1
            ? (signedNumerator, reducedDenominator)
            : (signedNumerator, null);
    }

    /// <summary>
    /// Tries every candidate from 2 up to the smaller value and keeps the last common one, so 12
    /// and 18 give 6. A zero numerator skips the loop and gives 1, so "0/5" stays (0, 5).
    /// </summary>
    private static int CalculateGreatestCommonDenominator(int numerator, int denominator)
    {
        int? greatest = null;
        for (var candidate = 2; candidate <= numerator && candidate <= denominator; candidate++)
        {
            if (numerator % candidate == 0 && denominator % candidate == 0)
            {
                greatest = candidate;
            }
        }

        return greatest ?? 1;
    }
}

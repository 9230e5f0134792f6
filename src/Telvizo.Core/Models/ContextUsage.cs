/*
 * Turns used and total token counts into a fill percentage, with 60 to under 80 as a warning and
 * 80 or more as critical.
 */
namespace Telvizo.Core.Models;

public class ContextUsage
{
    public int UsedTokens { get; set; }
    public int TotalTokens { get; set; }

    public double PercentageUsed => TotalTokens > 0
        ? UsedTokens * 100d / TotalTokens
        : 0;

    public bool IsWarning => PercentageUsed >= 60 && PercentageUsed < 80;
    public bool IsCritical => PercentageUsed >= 80;
}

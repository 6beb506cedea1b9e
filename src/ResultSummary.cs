/*
 * Immutable record bundling an optional previous value with best, play and constant decimals.
 */
namespace InFalsusMod.Potential
{
    internal sealed record ResultSummary(decimal? Previous, decimal Best, decimal Play, decimal Constant);
}

/*
 * One entry in the activity log; HasDetail is true whenever Detail is not null, even if it is
 * empty.
 */
namespace DraleRio.Reinnoire.Core.UI;

/// <summary>
/// One line of the signing activity log: its text, an optional detail under it, and its state.
/// </summary>
public sealed record ActivityStep(string Text, string? Detail, StepState State)
{
    public bool HasDetail => Detail is not null;
}

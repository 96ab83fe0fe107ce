namespace NorviRex.App.Services;

/// <summary>
/// Progress through an apply run. <see cref="Current"/> is the step about to
/// start, so a UI showing it alongside <see cref="Done"/>/<see cref="Total"/>
/// reflects what is actually happening rather than what already finished.
/// </summary>
public sealed record ProfileProgress(int Done, int Total, string Current);

/*
 * Full description of a collage: one settings entry per source hash, the template, canvas size,
 * colours, title texts, margin and frame styling.
 */
namespace Belsarel.Rentalor.Core;

public sealed record CollageStudioPlan
{
    /// <summary>
    /// CollageLayout requires 1 to 100 entries here and exactly as many Images.
    /// </summary>
    public IReadOnlyList<string> SourceSha256s { get; init; } = [];
    public IReadOnlyList<CollageImageSettings> Images { get; init; } = [];
    public CollageTemplate Template { get; init; }
    public int CanvasWidth { get; init; }
    public int CanvasHeight { get; init; }
    public string BackgroundColor { get; init; } = "#FFFFFF";
    public string AccentColor { get; init; } = "#FFFFFF";
    public string TextColor { get; init; } = "#000000";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    /// <summary>
    /// Must be finite, at least zero and at most a quarter of the shorter canvas side.
    /// </summary>
    public double Margin { get; init; }
    public bool Shadow { get; init; }
    public double CornerRadius { get; init; }
    public bool Frame { get; init; }
    public double FrameWidth { get; init; }
}

using System.Text.Json.Serialization;

namespace Belsarel.Rentalor.Core;

public sealed record PdfStudioPlan
{
    public PdfStudioPlan(IEnumerable<string> sourceSha256s, IEnumerable<PdfStudioPage> pages,
        PdfStudioNumbering? numbering = null, IEnumerable<PdfContentEditPlan>? contentEdits = null,
        IReadOnlyList<int>? logicalSourceIndices = null, IReadOnlyList<string>? logicalSourceSha256s = null)
    {
        SourceSha256s = sourceSha256s.ToArray(); Pages = pages.ToArray(); Numbering = numbering; ContentEdits = contentEdits?.ToArray() ?? [];
        LogicalSourceIndices = logicalSourceIndices ?? []; LogicalSourceSha256s = logicalSourceSha256s ?? [];
    }

    /// <summary>The same, with the property types, for reading a plan from JSON (absent lists are empty).</summary>
    [JsonConstructor]
    public PdfStudioPlan(IReadOnlyList<string>? sourceSha256s, IReadOnlyList<PdfStudioPage>? pages, PdfStudioNumbering? numbering,
        IReadOnlyList<PdfContentEditPlan>? contentEdits, IReadOnlyList<int>? logicalSourceIndices, IReadOnlyList<string>? logicalSourceSha256s)
        : this(sourceSha256s ?? [], (IEnumerable<PdfStudioPage>?)pages ?? [], numbering, contentEdits, logicalSourceIndices, logicalSourceSha256s) { }

    public IReadOnlyList<string> SourceSha256s { get; }
    public IReadOnlyList<PdfStudioPage> Pages { get; }
    public PdfStudioNumbering? Numbering { get; }
    public IReadOnlyList<PdfContentEditPlan> ContentEdits { get; }
    public IReadOnlyList<int> LogicalSourceIndices { get; }
    public IReadOnlyList<string> LogicalSourceSha256s { get; }
}

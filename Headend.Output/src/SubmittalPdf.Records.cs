using Docnet.Core.Exceptions;
using Headend.Core.Submittals;

namespace Headend.Output;

/// <summary>The company and job data the submittal cover and the comment response letter print.</summary>
public sealed record SubmittalCover(
    string CompanyName,
    IReadOnlyList<string> CompanyAddress,
    string LogoPath,
    string JobNumber,
    string JobName,
    string Customer,
    string SiteAddress,
    string GeneralContractor,
    int Number,
    string Title,
    DateTimeOffset Date,
    string PreparedBy);

/// <summary>One product of the package: its submittal line, the local PDF files merged for it in
/// order, and the index heading it stands under (its section when null).</summary>
public sealed record SubmittalItem(SubmittalLine Line, IReadOnlyList<string> FilePaths, string? Heading = null);

/// <summary>What <see cref="SubmittalPdf.Build"/> made: the package's page count and each file it
/// had to leave out.</summary>
public sealed record SubmittalResult(int PageCount, IReadOnlyList<string> Missing);

public static partial class SubmittalPdf
{
    /// <summary>Page count through PDFium, or 0 when the file is missing or not a readable PDF.</summary>
    private static int Pages(string path)
    {
        try { return File.Exists(path) ? PdfRasterizer.PageCount(path) : 0; }
        catch (DocnetException) { return 0; }
    }
}

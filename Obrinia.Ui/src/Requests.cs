/*
 * Plain mutable request classes with public fields and no behaviour, each carrying the options for
 * one operation. Field initialisers supply the values a caller gets by setting nothing. Branch is
 * nullable wherever it appears, and CheckRequest and ExportRequest have no Branch field.
 */
namespace Obrinia.Ui;

public sealed class PlanRequest
{
    public string? Branch;
    public string Number = "";
    public string SurveyFile = "";
    public string ParcelFile = "";
    public int Scale = 500;
}

public sealed class GvulRequest
{
    public string? Branch;
    public bool SetScale = true;
}

public sealed class CellRequest
{
    public string? Branch;
    public int? Code;
    public string No = "";
    public bool Colors = true;
    public bool Show = true;
}

public sealed class FrameRequest
{
    public string? Branch;
    /// <summary>
    /// Left unset, Size is 0, which Ctx.SizeTitle names A0.
    /// </summary>
    public int Size;
    public int Scale = 500;
    public bool Replace = true;
    /// <summary>
    /// פריסת המסגרות.
    /// </summary>
    public List<Core.FrameRect> Layout = new();
}

public sealed class ParcelRequest
{
    public string? Branch;
    public bool Analytic;
    public string Lot = "";
    public string Suffix = "";
    public string ParcelNo = "";
    public string LegalArea = "";
    public int Status = 6;
    public string Layer = "likb";
    public bool Inset = true;
}

public sealed class CheckRequest
{
    public bool Attached = true;
    public bool Marks = true;
}

public sealed class ExportRequest
{
    public bool Anyway;
    public string Folder = "";
    public string Name = "";
    public bool Zip = true;
}

namespace DalviZa.Infrastructure.ProcessSort;

/// <summary>OCR engine seam. The only implementation is <see cref="FolioOcr"/>, which
/// shells out to the macOS Vision helper.</summary>
public abstract class FolioOcrEngine
{
    /// <summary>Short identifier for the engine.</summary>
    public abstract string EngineKeyName { get; }

    /// <summary>Reason to surface when this engine isn't available on this machine.</summary>
    public abstract string UnavailableReason { get; }

    /// <summary>OCR one rendered page (<paramref name="page"/>) or the whole document (null).</summary>
    public abstract FolioOcr.OcrResult Ocr(string fullPath, int? page = null, int dpi = 300, CancellationToken ct = default);

    /// <summary>A non-ok result carrying <see cref="UnavailableReason"/>.</summary>
    public FolioOcr.OcrResult Unavailable => new(false, UnavailableReason, "", 0, new());
}

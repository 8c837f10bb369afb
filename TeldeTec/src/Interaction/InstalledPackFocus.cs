/*
 * Tracks a single mod awaiting focus after download or install. BeginDownload moves it to
 * Downloading, MarkDownloaded or Begin start a deadline in WaitingForPallet, TryBind moves it to
 * Ready with a barcode, and UpdateTimeout marks it TimedOut. Each Begin call increments Generation
 * and returns it as a token, and Clear leaves Generation as it is, so earlier tokens never match
 * the current request.
 */
namespace TeldeTec.Interaction;

public sealed class InstalledPackFocus
{
    public long ModId { get; private set; }
    public int Generation { get; private set; }
    public double DeadlineSeconds { get; private set; }
    public InstalledPackFocusState State { get; private set; }
    public bool Active => State != InstalledPackFocusState.None;
    public int Begin(long modId, double nowSeconds, IEnumerable<string>? installDirectories = null, double timeoutSeconds = 12)
    {
        // The timeout has a floor of one second, so a call with timeout 0 at now 10 sets the
        // deadline to 11.
        Generation++; ModId = modId; DeadlineSeconds = nowSeconds + Math.Max(1, timeoutSeconds); State = InstalledPackFocusState.WaitingForPallet;
        // Directories are filtered for blanks and deduplicated without regard to case; the first
        // spelling of each is kept, in input order.
        SelectedBarcode = string.Empty; InstallDirectories = (installDirectories ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return Generation;
    }
    public int BeginDownload(long modId)
    {
        // An infinite deadline keeps UpdateTimeout from firing while the download runs.
        Generation++; ModId = modId; DeadlineSeconds = double.PositiveInfinity; State = InstalledPackFocusState.Downloading;
        SelectedBarcode = string.Empty; InstallDirectories = [];
        return Generation;
    }
    public void MarkDownloaded(long modId, double nowSeconds, IEnumerable<string> installDirectories, double timeoutSeconds = 12)
    {
        // Calls for another mod, or while idle, are ignored, so late events for a replaced request
        // change nothing.
        if (modId != ModId || State == InstalledPackFocusState.None) return;
        UpdateDirectories(modId, installDirectories);
        DeadlineSeconds = nowSeconds + Math.Max(1, timeoutSeconds);
        State = InstalledPackFocusState.WaitingForPallet;
    }
    public void UpdateDirectories(long modId, IEnumerable<string> installDirectories)
    {
        if (modId != ModId || State == InstalledPackFocusState.None) return;
        InstallDirectories = (installDirectories ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public bool TryBind(long modId, IEnumerable<string> barcodes)
    {
        // Binding is accepted in any active state, including Downloading and TimedOut.
        if (modId != ModId || State == InstalledPackFocusState.None) return false;
        // Only the first non-blank barcode is used, and it is trimmed.
        var barcode = barcodes.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        if (string.IsNullOrWhiteSpace(barcode)) return false;
        SelectedBarcode = barcode;
        State = InstalledPackFocusState.Ready;
        return true;
    }
    public bool UpdateTimeout(double nowSeconds)
    {
        // Only WaitingForPallet can time out, and the deadline itself counts as expired.
        if (State != InstalledPackFocusState.WaitingForPallet || nowSeconds < DeadlineSeconds) return false;
        State = InstalledPackFocusState.TimedOut;
        return true;
    }
    public void Retry(double nowSeconds, double timeoutSeconds = 12)
    {
        // Any active state, including Ready, goes back to WaitingForPallet with a fresh deadline
        // of at least one second.
        if (!Active) return;
        DeadlineSeconds = nowSeconds + Math.Max(1, timeoutSeconds);
        State = InstalledPackFocusState.WaitingForPallet;
    }
    public void Clear()
    {
        ModId = 0; DeadlineSeconds = 0; State = InstalledPackFocusState.None; SelectedBarcode = string.Empty; InstallDirectories = [];
    }
    public string SelectedBarcode { get; private set; } = string.Empty;
    public IReadOnlyList<string> InstallDirectories { get; private set; } = [];
}

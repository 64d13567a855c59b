/*
 * Keeps a batch-wide answer to upload name conflicts and lets only one caller at a time show the
 * prompt. Once the user picks an "all" option, every later call returns that option without asking
 * again.
 */
namespace TeldeTec.DownloadClient;

internal sealed class UploadConflictPolicy
{
    private readonly SemaphoreSlim _promptGate = new(1, 1);
    private UploadConflictDecision? _batchDecision;

    internal async Task<UploadConflictDecision> ResolveAsync(IWin32Window owner, string fileName, CancellationToken token)
    {
        if (_batchDecision is not null) return _batchDecision.Value;
        await _promptGate.WaitAsync(token);
        try
        {
            // This is checked again inside the gate because another caller may have set an "all"
            // answer while this one was waiting.
            if (_batchDecision is not null) return _batchDecision.Value;
            var decision = UploadConflictDialog.Show(owner, fileName);
            if (decision is UploadConflictDecision.OverwriteAll or UploadConflictDecision.SkipAll)
                _batchDecision = decision;
            return decision;
        }
        finally
        {
            _promptGate.Release();
        }
    }
}

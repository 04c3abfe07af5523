using CrossGraphics;

namespace Circuit
{
    /// <summary>
    /// The explicit values may be stored, so existing numbers must not change.
    /// </summary>
    public enum ScopeTrackRetentionPolicy
    {
        Deactivated = 0,
        AutoAdded = 1,
        Permanent = 2,
        // An auto-added track kept, drawn grey, until its delay after DeactivationTime passes.
        ReleaseAfterDelay = 3
    }
}

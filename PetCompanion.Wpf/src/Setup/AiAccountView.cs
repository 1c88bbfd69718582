namespace PetCompanion.Wpf.Setup;

/// <summary>
/// Everything the dialog needs to describe the two ways the pet can answer, as a pure function
/// of two snapshots.
/// </summary>
/// <remarks>
/// Kept out of the window so every combination the two sources can produce is decided by a unit
/// test rather than by eyeballing a dialog from six different starting states.
///
/// The two truths stay apart the way they stay apart everywhere: <see cref="LocalAvailable"/>
/// is a reading of one machine, and <see cref="Balance"/>
/// together with <see cref="HasPixels"/> are what a wallet that answered said – which has to be
/// before either can say "you have none", because an account you have not paid for has 0 here
/// as well as the account you have nothing in.
/// </remarks>
public sealed record AiAccountView(
    bool LocalAvailable,
    string LocalDownload,
    string PcLine,
    bool CloudAvailable,
    bool SignedIn,
    bool? HasPixels,
    int? Balance,
    string? LocalSize = null)
{
    /// <summary>The Cloud brain is on, someone is signed in to it, and the wallet has not said they have no pixels.</summary>
    public bool CloudUsable => CloudAvailable && SignedIn && HasPixels is not false;

    /// <summary>
    /// What the dialog should present as the sensible answer for this stranger's machine.
    /// Null when neither brain is on, in which case the dialog explains that and says what to do.
    /// </summary>
    public AiChoice? Recommended => CloudUsable
        ? (LocalAvailable ? AiChoice.LocalAndCloud : AiChoice.CloudOnly)
        : LocalAvailable ? AiChoice.LocalOnly
        : null;

    /// <summary>Whether a choice would leave the pet with no brain at all. Offered with warning, never refused.</summary>
    public bool Usable(AiChoice choice) => choice switch
    {
        AiChoice.LocalOnly => LocalAvailable,
        AiChoice.CloudOnly => CloudUsable,
        _ => LocalAvailable && CloudUsable,
    };

    /// <summary>Whether to offer buying pixels at all – only while the cloud is on and nobody can draw on them.</summary>
    public bool ShowPlans => CloudAvailable && !CloudUsable;
}

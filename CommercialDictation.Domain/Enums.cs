/*
 * Enumerations for dictation: session states from disabled through recording and review to
 * faulted, fault causes, mouse trigger buttons, button and insertion modes, and vocabulary
 * strength, support, term kinds and cleanup reasons.
 */
namespace CommercialDictation.Domain;

public enum DictationState
{
    Disabled,
    Loading,
    Ready,
    Starting,
    Recording,
    Stopping,
    Processing,
    Review,
    Faulted
}

/// <summary>
/// Why a session failed, if it did.
/// </summary>
public enum SessionFault
{
    /// <summary>
    /// As the first member, with value zero, None is the default.
    /// </summary>
    None,
    Unavailable,
    AccessDenied,
    CaptureFailed,
    RecognitionFailed,
    ReviewChanged,
    Cancelled
}

public enum MouseTrigger
{
    None,
    Middle,
    BackSide,
    ForwardSide
}

public enum ButtonMode
{
    Toggle,
    HoldToTalk
}

public enum InsertMethod
{
    TypedOut,
    AllAtOnce
}

public enum VocabularyStrength
{
    Gentle,
    Balanced,
    Strong
}

public enum VocabularySupport
{
    None,
    PromptHints,
    HotwordBias
}

public enum TermKind
{
    Listed,
    Name,
    Acronym,
    Term,
    Uncommon
}

public enum CleanupReason
{
    Fragment,
    NotAWord,
    TooLong,
    Capitals,
    Everyday,
    Repeated,
    EverydayPhrase
}

namespace CommercialDictation.Domain;

/// <summary>
/// Everything that is saved about how the app behaves and looks.
/// An immutable record: a change produces a new copy rather than
/// altering the one in use, which keeps the versions easy to compare.
/// </summary>
public sealed record Preferences(
    string Shortcut = Preferences.DefaultShortcut,
    MouseTrigger MouseButton = MouseTrigger.None,
    ButtonMode ButtonMode = ButtonMode.Toggle,
    bool VoiceCommands = true,
    bool SavedPhrases = true,
    bool AutoCorrections = true,
    bool SoundCues = false,
    bool StartWithWindows = false,
    bool StartMinimized = false,
    bool AlwaysOnTop = false,
    IndicatorPosition IndicatorPosition = IndicatorPosition.BottomCenter,
    VocabularyStrength VocabularyStrength = VocabularyStrength.Balanced,
    bool RemoveFillers = true,
    bool SaveHistory = false,
    int HistoryRetentionDays = 30,
    bool NumbersAsDigits = true,
    bool LetterLayout = true,
    bool SpokenPunctuation = false,
    int ParagraphPauseSeconds = 3,
    bool ShowMainWindow = true,
    bool CloseToTray = false,
    string GameApps = "",
    bool ShowStripOverGames = false,
    bool YieldToGames = true,
    bool StartFresh = true,
    bool OnboardingCompleted = false,
    bool EditingCommands = true,
    InsertMethod InsertMethod = InsertMethod.AllAtOnce,
    bool TidyCapitals = true,
    bool SelfCorrections = true,
    bool LiveWords = true,
    string InsertAgainShortcut = Preferences.DefaultInsertAgainShortcut)
{
    // The shortcut used before any other is chosen.
    public const string DefaultShortcut = "Ctrl+Alt+Space";

    // The default second shortcut — the first with Shift added: still
    // one hand away, and free of the usual app defaults.
    public const string DefaultInsertAgainShortcut = "Ctrl+Alt+Shift+Space";

    /// <summary>
    /// Any VocabularyStrength other than Gentle or Strong gets the 2.0 score, including Balanced
    /// and any undefined value. For example, Gentle gives 1.5 and Strong gives 3.0. Validate
    /// rejects undefined values first, so the fallback only serves Balanced in a checked file.
    /// </summary>
    public float HotwordScore => VocabularyStrength switch
    {
        VocabularyStrength.Gentle => 1.5f,
        VocabularyStrength.Strong => 3.0f,
        _ => 2.0f,
    };

    /// <summary>
    /// Checks the values that are not only type-safe — strings, numbers
    /// and enum names. An out-of-range enum value is rejected too: a
    /// tampered file must not silently fall back to the defaults and
    /// re-enable a feature the user turned off.
    /// </summary>
    /// <exception cref="ArgumentException">The preferences are out of range.</exception>
    public void Validate()
    {
        // Each clause is one reason to reject the whole file; no field is repaired or defaulted on
        // its own. Shortcut must be non-blank, but InsertAgainShortcut may be empty or whitespace,
        // so it is not required. Both are capped at 40 characters with no control characters.
        // HistoryRetentionDays and ParagraphPauseSeconds accept only the listed values, so 14 days
        // or 1 second fail even though they lie inside the range. A null GameApps or GameApps is
        // checked here as well as its length, since a deserializer can bypass the "" default.
        if (string.IsNullOrWhiteSpace(Shortcut)
            || Shortcut.Length > 40
            || Shortcut.Any(char.IsControl)
            || InsertAgainShortcut is null
            || InsertAgainShortcut.Length > 40
            || InsertAgainShortcut.Any(char.IsControl)
            || HistoryRetentionDays is not (0 or 7 or 30 or 90)
            || ParagraphPauseSeconds is not (0 or 2 or 3 or 4)
            || GameApps is null || GameApps.Length > 2000
            || !Enum.IsDefined(MouseButton)
            || !Enum.IsDefined(ButtonMode)
            || !Enum.IsDefined(IndicatorPosition)
            || !Enum.IsDefined(VocabularyStrength)
            || !Enum.IsDefined(InsertMethod))
            throw new ArgumentException("The saved preferences are invalid.");
    }
}

/// <summary>
/// A single change suggested from the user's own edits, waiting for them to
/// agree — records what came out and the corrected text going in, from which
/// the proposed rule is derived.
/// </summary>
public sealed record CorrectionSuggestion(string Original, string Replacement);

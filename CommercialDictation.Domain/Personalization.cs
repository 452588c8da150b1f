using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>The text after the saved corrections, and how many words they replaced.</summary>
public sealed record CorrectionPreview(string Corrected, int Changes);

/// <summary>
/// The person's own corrections applied to dictated text, and the saved profile read and written
/// as JSON.
/// </summary>
public static class Personalization
{
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Replaces each heard form of a Correction entry with its written form, as a whole word and
    /// ignoring case; longer heard forms go first so they win over their own parts.
    /// </summary>
    /// <exception cref="RegexMatchTimeoutException">A correction took too long to match.</exception>
    public static CorrectionPreview Preview(string text, IReadOnlyList<VocabularyEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(entries);
        var changes = 0;
        foreach (var entry in entries.Where(e => e.Kind == EntryKind.Correction && !string.IsNullOrWhiteSpace(e.Spoken))
                     .OrderByDescending(e => e.Spoken.Length))
        {
            var heard = new Regex($@"(?<!\w){Regex.Escape(entry.Spoken.Trim())}(?!\w)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout);
            text = heard.Replace(text, _ =>
            {
                changes++;
                return entry.Written;
            });
        }

        return new CorrectionPreview(text, changes);
    }

    public static string Export(LocalProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return JsonSerializer.Serialize(profile, Json);
    }

    /// <exception cref="ArgumentException">The file is not a profile, or its preferences are invalid.</exception>
    public static LocalProfile Import(string text)
    {
        LocalProfile? profile;
        try
        {
            profile = JsonSerializer.Deserialize<LocalProfile>(text, Json);
        }
        catch (JsonException error)
        {
            throw new ArgumentException("The saved profile is unreadable.", error);
        }

        if (profile?.Preferences is null || profile.Vocabulary is null)
        {
            throw new ArgumentException("The saved profile is incomplete.");
        }

        profile.Preferences.Validate();
        return profile;
    }
}

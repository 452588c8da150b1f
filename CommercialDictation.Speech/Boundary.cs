namespace CommercialDictation.Speech
{
    /// <summary>What is known about the cut between two transcribed pieces.</summary>
    public sealed record Boundary(bool LongPause, bool? SentenceContinues, bool LowercaseStart);
}

namespace CommercialDictation.Speech
{
    /// <summary>How audio is cut into pieces: the pause that ends one, and the bounds on its length.</summary>
    public sealed record Segmentation(double MinPauseSeconds, double MinChunkSeconds, double MaxChunkSeconds)
    {
        /// <summary>
        /// Values are seconds, in the order pause, shortest piece, longest piece: Default cuts only
        /// at a 1 s pause once a piece has 6 s, and forces a cut at 15 s.
        /// </summary>
        public static readonly Segmentation Default = new(1, 6, 15);
        public static readonly Segmentation Eager = new(0.5, 1.5, 20);
    }
}

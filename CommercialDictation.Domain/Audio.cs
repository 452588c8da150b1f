namespace CommercialDictation.Domain;

/// <summary>An audio input device exposed by the host.</summary>
public sealed record AudioDevice(string Id, string Name, bool IsDefault);

/// <summary>Input level as peak and RMS amplitude.</summary>
public sealed record AudioLevel(float Peak, float Rms);

namespace TeldeTec.Interaction;

/// <summary>Semantic color intent retained independently of Unity objects.</summary>
public enum WatchStatusTone { Normal, Downloading, Success, Failure }

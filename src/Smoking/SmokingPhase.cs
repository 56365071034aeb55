namespace LethalSmoking.Smoking;

/// <summary>Product-facing phase names for the pure burn model.</summary>
internal enum SmokingPhase : byte { PassiveBurning, Inhaling, Finishing }

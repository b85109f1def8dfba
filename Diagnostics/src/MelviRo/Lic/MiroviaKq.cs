namespace MelviRo.Lic;

/// <summary>Outcome of a licence request: accepted, refused by the server (401), or no usable answer.</summary>
public enum MiroviaKq { Ok, TuChoi, Mang }

namespace GalriTro;

/// <summary>Ce trimite Bubu în sesiunea de apel video.</summary>
public enum BubuVideoSource { Camera, Screen }

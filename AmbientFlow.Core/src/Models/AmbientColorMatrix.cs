namespace AmbientFlow.Core.Models;

/// <summary>
/// 5×4-Farbmatrix für den Bildschirm: Zeilen 1–4 wirken auf R, G, B und A,
/// Zeile 5 ist der Offset. Die Diagonale (M11, M22, M33, M44) skaliert die Kanäle.
/// </summary>
public sealed class AmbientColorMatrix
{
    /// <summary>
    /// Every field defaults to 0, so a bare new() is an all-zero matrix, not the identity.
    /// </summary>
    public float M11 { get; set; }
    public float M12 { get; set; }
    public float M13 { get; set; }
    public float M14 { get; set; }
    public float M21 { get; set; }
    public float M22 { get; set; }
    public float M23 { get; set; }
    public float M24 { get; set; }
    public float M31 { get; set; }
    public float M32 { get; set; }
    public float M33 { get; set; }
    public float M34 { get; set; }
    public float M41 { get; set; }
    public float M42 { get; set; }
    public float M43 { get; set; }
    public float M44 { get; set; }
    public float M51 { get; set; }
    public float M52 { get; set; }
    public float M53 { get; set; }
    public float M54 { get; set; }

    /// <summary>Identitätsmatrix: lässt alle Farben unverändert.</summary>
    public static AmbientColorMatrix CreateIdentity() => CreateDiagonal(1.0f, 1.0f);

    /// <summary>Deaktiviert alle Farbfilter (Identität).</summary>
    public static AmbientColorMatrix CreateLinear() => CreateIdentity();

    /// <summary>Fokus: Schwarzkörper bei etwa 5800 K.</summary>
    public static AmbientColorMatrix CreateFocus() => CreateDiagonal(0.95f, 0.91f);

    /// <summary>Kreativ: Schwarzkörper bei etwa 4500 K.</summary>
    public static AmbientColorMatrix CreateCreative() => CreateDiagonal(0.85f, 0.73f);

    /// <summary>Relax: Schwarzkörper bei etwa 3400 K.</summary>
    public static AmbientColorMatrix CreateRelax() => CreateDiagonal(0.74f, 0.53f);

    /// <summary>Liefert eine unabhängige Kopie.</summary>
    public AmbientColorMatrix Clone() => (AmbientColorMatrix)MemberwiseClone();

    /// <summary>Begrenzt jedes Feld auf den Bereich 0..1.</summary>
    public void ApplyClamping()
    {
        // Clamping also turns negative offsets and negative cross-channel terms into 0.
        M11 = Math.Clamp(M11, 0f, 1f); M12 = Math.Clamp(M12, 0f, 1f); M13 = Math.Clamp(M13, 0f, 1f); M14 = Math.Clamp(M14, 0f, 1f);
        M21 = Math.Clamp(M21, 0f, 1f); M22 = Math.Clamp(M22, 0f, 1f); M23 = Math.Clamp(M23, 0f, 1f); M24 = Math.Clamp(M24, 0f, 1f);
        M31 = Math.Clamp(M31, 0f, 1f); M32 = Math.Clamp(M32, 0f, 1f); M33 = Math.Clamp(M33, 0f, 1f); M34 = Math.Clamp(M34, 0f, 1f);
        M41 = Math.Clamp(M41, 0f, 1f); M42 = Math.Clamp(M42, 0f, 1f); M43 = Math.Clamp(M43, 0f, 1f); M44 = Math.Clamp(M44, 0f, 1f);
        M51 = Math.Clamp(M51, 0f, 1f); M52 = Math.Clamp(M52, 0f, 1f); M53 = Math.Clamp(M53, 0f, 1f); M54 = Math.Clamp(M54, 0f, 1f);
    }

    /// <summary>
    /// Red and alpha stay at 1 and only green and blue are lowered, so lower values mean a warmer
    /// tint. Relax, for example, keeps 74% of green and 53% of blue.
    /// </summary>
    private static AmbientColorMatrix CreateDiagonal(float green, float blue) =>
        new() { M11 = 1.0f, M22 = green, M33 = blue, M44 = 1.0f };
}

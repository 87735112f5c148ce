/// <summary>Résultat de la vérification d'un numéro.</summary>
internal struct VerifyResult
{
    public VerifyState State;
    public string TelMobile;
}

internal enum VerifyState
{
    /// <summary>
    /// First member, so a default VerifyResult has State None.
    /// </summary>
    None,
    Match,
    Mismatch,
    Error
}

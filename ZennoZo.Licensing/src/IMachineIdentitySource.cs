namespace ZennoZo.Licensing
{
    /// <summary>
    /// Both members use the empty string, never null, for unavailable, so check for empty before
    /// comparing.
    /// </summary>
    public interface IMachineIdentitySource
    {
        /// <summary>MachineGuid строкой. Пустая строка — не удалось получить.</summary>
        string MachineGuid { get; }

        /// <summary>
        /// SHA-256 ключа подтверждения (EK) TPM. Пустая строка — TPM нет или получить не удалось.
        /// </summary>
        string TpmEndorsementKeySha256 { get; }
    }
}

namespace ZennoZo.Licensing
{
    /// <summary>
    /// Стабильные коды ошибок лицензии, а не тексты сообщений.
    /// Перевод в коды веб‑слоя выполняется в приложении, а не ссылкой на его классы: проект
    /// библиотеки не тянет за собой ASP.NET Core.
    /// </summary>
    public static class LicenseCodes
    {
        /// <summary>
        /// These strings are a stable contract for mapping in the application; add new codes rather
        /// than renaming existing values.
        /// </summary>
        public const string Malformed        = "license.malformed";
        public const string TooLarge         = "license.too_large";
        public const string Format           = "license.format";
        public const string Unsigned         = "license.unsigned";
        public const string UnknownKey       = "license.unknown_key";
        public const string KeyRevoked       = "license.key_revoked";
        public const string Algorithm        = "license.algorithm";
        public const string BadSignature     = "license.bad_signature";
        public const string Schema           = "license.schema";
        public const string Dates            = "license.dates";
        public const string OtherInstallation= "license.other_installation";
        public const string OtherMachine     = "license.other_machine";
        public const string NotNewer         = "license.not_newer";

        /// <summary>
        /// This group is kept apart from the parsing, signature and binding codes above.
        /// </summary>
        public const string Expired          = "license.expired";
        public const string Released         = "license.released";
        public const string NoLicense        = "license.none";

        // Запрос лицензии не разобран.
        public const string RequestMalformed = "license.request_malformed";

        // Новая работа запрещена текущим состоянием лицензии.
        public const string NewWorkBlocked = "license.new_work_blocked";

        // База разрешена, но нужного права в лицензии нет.
        public const string FeatureMissing = "license.feature_missing";

        // Превышен лимит складов или устройств.
        public const string WarehouseLimit = "license.warehouse_limit";
        /// <summary>
        /// Together with WarehouseLimit, this separates which limit was exceeded.
        /// </summary>
        public const string DeviceLimit    = "license.device_limit";
    }
}

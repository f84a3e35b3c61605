namespace ZennoZo.Licensing
{
    /// <summary>
    /// Уровень важности текущего состояния лицензии.
    /// </summary>
    public enum LicenseSeverity
    {
        /// <summary>
        /// Ordered by rising importance, so numeric comparison ranks severity.
        /// </summary>
        None = 0,

        Info = 1,

        /// <summary>Пробный период, до конца больше недели.</summary>
        Attention = 2,

        /// <summary>Срок подходит к концу: лицензия или пробный период.</summary>
        Advisory = 3,

        Warning = 4,

        Critical = 5,
    }
}

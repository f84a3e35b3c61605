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

        Warning = 2,

        Critical = 3,
    }
}

namespace ZennoZo.Licensing
{
    /// <summary>
    /// Состояние лицензии. Жёсткие состояния — <see cref="ClockRollback"/>, <see cref="Invalid"/>,
    /// <see cref="MachineMismatch"/>.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Invalid, ClockRollback and MachineMismatch are the hard states; keep the explicit
        /// numbers stable.
        /// </summary>
        Active = 0,
        ExpiringSoon = 1,
        Grace = 2,
        Expired = 3,
        Invalid = 4,
        ClockRollback = 5,
        MachineMismatch = 6,
        NotLicensed = 7,
    }
}

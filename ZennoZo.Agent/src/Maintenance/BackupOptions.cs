namespace ZennoZo.Agent.Maintenance;

public sealed class BackupOptions
{
    /// <summary>
    /// Configuration section name these options bind from.
    /// </summary>
    public const string Section = "Backup";

    public bool Enabled { get; set; } = true;

    /// <summary>Target directory for backup archives.</summary>
    public string? Directory { get; set; }

    /// <summary>Most recent archives kept.</summary>
    public int Keep { get; set; } = 14;

    /// <summary>How often the running Agent checks for a stale daily backup.</summary>
    public int IntervalHours { get; set; } = 24;

    /// <summary>Delay before the first check after Agent start.</summary>
    public int FirstCheckDelayMinutes { get; set; } = 5;
}

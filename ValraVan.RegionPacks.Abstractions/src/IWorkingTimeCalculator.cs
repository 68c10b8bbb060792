namespace ValraVan.RegionPacks.Abstractions
{
    /// <summary>
    /// Works in whole minutes per workweek, so both the threshold and the split stay in integer
    /// minutes.
    /// </summary>
    public interface IWorkingTimeCalculator
    {
        /// <summary>Standard weekly working time in minutes.</summary>
        int StandardWeeklyMinutes { get; }

        /// <summary>Split one workweek's worked minutes into regular and overtime per the jurisdiction's threshold rules.</summary>
        WorkweekRollup Split(int workedMinutes);
    }
}

/*
 * Exercises the region packs registered by AddRegionPacks. The registry resolves jurisdiction
 * codes to IRegionPack instances, and the populated RS pack supplies leave types, a holiday
 * calendar, a working-time split and per-diem rules. The US stub pack is expected to throw
 * RegionPackNotPopulatedException from its content members instead of returning empty data. All
 * lookups go through one registry resolved from a real service container.
 */
using Microsoft.Extensions.DependencyInjection;
using ValraVan.RegionPacks;
using ValraVan.RegionPacks.Abstractions;

namespace ValraVan.Tests.RegionPacks;

public class RegionPackTests
{
    /// <summary>
    /// The tests only read from the registry, so one static instance taken from the container
    /// serves them all.
    /// </summary>
    private static readonly IRegionPackRegistry Registry =
        new ServiceCollection().AddRegionPacks().BuildServiceProvider().GetRequiredService<IRegionPackRegistry>();

    /// <summary>
    /// Throws instead of yielding null, so a missing RS registration fails at its first use.
    /// </summary>
    private static IRegionPack Rs => Registry.TryGet("RS", out var pack) ? pack : throw new InvalidOperationException();

    [Fact]
    public void Registry_resolves_codes_ignoring_case_and_rejects_unknown_ones()
    {
        // Compared as an ordered sequence, so the registration order is part of what is checked.
        Assert.Equal(["RS", "US", "EU"], Registry.JurisdictionCodes);
        Assert.True(Registry.TryGet("rs", out var rs));
        Assert.True(rs.IsPopulated);
        // Leave types are asked for as of a given day. The pattern checks the code and the yearly
        // minimum together.
        Assert.Contains(rs.LeaveTypes(new DateOnly(2026, 1, 1)), t => t is { LeaveTypeCode: "godisnji_odmor", MinDaysPerYear: 20 });
        Assert.False(Registry.TryGet("DE", out _));
        // A whitespace code is refused just like an unregistered one.
        Assert.False(Registry.TryGet(" ", out _));
    }

    [Fact]
    public void Stub_packs_refuse_content_loudly_naming_their_jurisdiction()
    {
        Assert.True(Registry.TryGet("us", out var us));

        Assert.False(us.IsPopulated);
        var error = Assert.Throws<RegionPackNotPopulatedException>(() => us.LeaveTypes(new DateOnly(2026, 1, 1)));
        // The lookup used lowercase "us", yet the exception reports the code in upper case.
        Assert.Equal("US", error.JurisdictionCode);
        // HolidayCalendar is a property, and reading it throws as well.
        Assert.Throws<RegionPackNotPopulatedException>(() => us.HolidayCalendar);
    }

    [Theory]
    [InlineData("2026-01-07", "orthodox_christmas")]
    [InlineData("2026-04-10", "good_friday")]
    [InlineData("2026-04-13", "easter_monday")]
    [InlineData("2028-04-16", "orthodox_easter_sunday")]
    [InlineData("2027-05-02", "labour_2")]
    [InlineData("2026-11-11", "armistice")]
    [InlineData("2026-04-14", null)]
    public void Holidays_are_named_by_date(string day, string? code)
    {
        var isHoliday = Rs.HolidayCalendar.IsHoliday(DateOnly.Parse(day), out var found);

        // The null row expects both false and a null code, so a non-holiday leaves the out value
        // unset.
        Assert.Equal(code is not null, isHoliday);
        Assert.Equal(code, found);
    }

    [Theory]
    [InlineData("2023-01-01", "2023-01-03")] // Sunday; Monday 2 Jan is itself a holiday
    [InlineData("2026-02-15", "2026-02-17")]
    [InlineData("2026-05-02", "2026-05-02")] // Saturday holidays stay
    [InlineData("2026-04-12", "2026-04-12")] // religious holidays stay
    public void Sunday_state_holidays_move_to_the_next_working_day(string nominal, string observed)
        => Assert.Equal(DateOnly.Parse(observed), Rs.HolidayCalendar.ObservedDate(DateOnly.Parse(nominal)));

    [Theory]
    [InlineData("2026-02-16", "2026-02-20", 3)]
    [InlineData("2026-04-06", "2026-04-17", 8)]
    [InlineData("2026-04-14", "2026-04-14", 1)]
    [InlineData("2026-04-17", "2026-04-14", 0)]
    public void Working_days_skip_weekends_and_observed_holidays(string from, string to, int expected)
        => Assert.Equal(expected, Rs.HolidayCalendar.WorkingDaysBetween(DateOnly.Parse(from), DateOnly.Parse(to)));

    [Theory]
    [InlineData(2700, 2400, 300)]
    [InlineData(2400, 2400, 0)]
    [InlineData(-5, 0, 0)]
    public void Weekly_minutes_over_forty_hours_are_overtime(int worked, int regular, int overtime)
        => Assert.Equal(new WorkweekRollup(Math.Max(0, worked), regular, overtime, 1.26m), Rs.WorkingTime.Split(worked));

    [Theory]
    [InlineData(30, false, 1, 0, 300)]
    [InlineData(34, false, 1, 1, 450)]
    [InlineData(36, false, 1, 1, 450)]
    [InlineData(37, false, 2, 0, 600)]
    [InlineData(10, true, 0, 1, 75)]
    [InlineData(7, true, 0, 0, 0)]
    [InlineData(-3, false, 0, 0, 0)]
    public void Per_diem_counts_full_and_half_days_at_the_sector_rate(double hours, bool state, int full, int half, int amount)
    {
        // The departure is fixed, so only the trip length varies between rows.
        var departure = new DateTime(2026, 3, 2, 6, 0, 0, DateTimeKind.Utc);

        Assert.Equal(new PerDiemResult(full, half, amount, "RSD"), Rs.PerDiem.Compute(departure, departure.AddHours(hours), state));
    }
}

/*
 * Checks that RedisUserPreferencesService, on the shared test Redis database, reads back what was
 * saved for a user. A user who was never saved gets defaults: no display name and a MaxFocusItems
 * of 100.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Interfaces;
using ValraVan.Infrastructure.Preferences;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisUserPreferencesServiceTests
{
    [Fact]
    public async Task Preferences_round_trip_per_user_and_default_when_absent()
    {
        var service = new RedisUserPreferencesService(RedisTestDb.Redis, NullLogger<RedisUserPreferencesService>.Instance);
        // The ":x" suffix puts a colon inside the user id, so the round trip is also checked for
        // such ids.
        var user = RedisTestDb.NewId("user") + ":x";

        await service.SaveAsync(user, new UserPreferences { DisplayName = "Ann", MaxFocusItems = 7, Skills = ["go"] });

        var read = await service.GetAsync(user);
        Assert.Equal(("Ann", 7, "go"), (read.DisplayName, read.MaxFocusItems, read.Skills.Single()));
        var fresh = await service.GetAsync(RedisTestDb.NewId("user"));
        Assert.Equal((null, 100), (fresh.DisplayName, fresh.MaxFocusItems));
    }
}

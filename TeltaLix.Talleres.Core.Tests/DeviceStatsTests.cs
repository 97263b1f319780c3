/*
 * Checks the pure helpers of DeviceStats, which turn an app version, OS version, architecture,
 * machine model, region and instants into text and session decisions. Every input is passed in, so
 * no real machine or clock is read.
 */
using System.Runtime.InteropServices;

namespace TeltaLix.Talleres.Core.Tests;

public class DeviceStatsTests
{
    [Fact]
    public void UserAgentNamesVersionOsAndArchitecture()
    {
        // The x64 agent names both Win64 and x64, while Arm64 shows only ARM64; only major.minor
        // of the OS version appears, not the build.
        Assert.Equal("TeltaLixTalleres/1.2.3 (Windows NT 10.0; Win64; x64)",
            DeviceStats.UserAgent("1.2.3", new Version(10, 0, 22631), Architecture.X64));
        Assert.Equal("TeltaLixTalleres/1.2.3 (Windows NT 10.0; ARM64)",
            DeviceStats.UserAgent("1.2.3", new Version(10, 0, 22631), Architecture.Arm64));
    }

    [Fact]
    public void ASessionStartsAfterTheGap()
    {
        var now = DateTimeOffset.UnixEpoch.AddDays(1);
        // No previous activity starts no session. Exactly SessionGap since the last activity
        // starts one, and one second less does not, so the boundary is inclusive.
        Assert.False(DeviceStats.StartsSession(null, now));
        Assert.False(DeviceStats.StartsSession(now - DeviceStats.SessionGap + TimeSpan.FromSeconds(1), now));
        Assert.True(DeviceStats.StartsSession(now - DeviceStats.SessionGap, now));
    }

    [Fact]
    public void OsModelAndRegionAreSanitised()
    {
        // Build 22000 is expected to read as Windows 11, and 19045 as Windows 10.
        Assert.Equal("Windows 11", DeviceStats.OsName(new Version(10, 0, 22000)));
        Assert.Equal("Windows 10", DeviceStats.OsName(new Version(10, 0, 19045)));
        Assert.Equal("Latitude 5420", DeviceStats.Model("  Latitude 5420 "));
        // Placeholder text carrying a control character, and an empty model, both fall back to
        // Computer; real text is trimmed.
        Assert.Equal("Computer", DeviceStats.Model("To be filled\u0001"));
        Assert.Equal("Computer", DeviceStats.Model(""));
        Assert.Equal("UY", DeviceStats.Region("uy"));
        // Only two letters pass, uppercased; a three-letter code or one containing a digit gives
        // an empty string.
        Assert.Equal("", DeviceStats.Region("URY"));
        Assert.Equal("", DeviceStats.Region("1a"));
    }

    [Fact]
    public void MontevideoDayChangesThreeHoursAfterUtcMidnight()
    {
        // 02:59 UTC still falls on the previous Montevideo day and 03:00 UTC on the next.
        Assert.Equal("2025-06-08", DeviceStats.MontevideoDay(new DateTimeOffset(2025, 6, 9, 2, 59, 0, TimeSpan.Zero)));
        Assert.Equal("2025-06-09", DeviceStats.MontevideoDay(new DateTimeOffset(2025, 6, 9, 3, 0, 0, TimeSpan.Zero)));
    }
}

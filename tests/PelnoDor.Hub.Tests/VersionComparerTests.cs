/*
 * Checks VersionComparer.IsNewer on several cases: numeric parts compared as numbers, a leading v,
 * build metadata, and pre-releases ranked below the release and compared part by part. Input that
 * cannot be parsed must give false.
 */
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub.Tests;

public class VersionComparerTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("v1.2.1", "1.2.0+build.5", true)]
    [InlineData("1.0.0", "1.0.0-rc.1", true)]
    [InlineData("1.0.0-rc.1", "1.0.0", false)]
    [InlineData("1.0.0-rc.10", "1.0.0-rc.2", true)]
    [InlineData("1.0.0-rc", "1.0.0-1", true)]
    [InlineData("1.0.0-alpha.1", "1.0.0-alpha", true)]
    [InlineData("2.0", "1.0-", false)]
    [InlineData("2", "1.0", false)]
    [InlineData("1.0.x", "0.9", false)]
    public void OrdersVersionsAndRefusesUnparsableInput(string remote, string local, bool newer)
        => Assert.Equal(newer, VersionComparer.IsNewer(remote, local));
}

/*
 * Checks how AppInfo reads version text: the version and first changelog line that come from the
 * build, and how commit hashes, build numbers and loose version strings are handled.
 */
using Xunit;

namespace QuaraTra.Tests;

public class AppInfoTests
{
    [Fact]
    public void VersionAndChangelogComeFromTheBuild()
    {
        Assert.Equal(new Version(0, 1, 0), AppInfo.ParseVersion(AppInfo.Version));
        Assert.Equal((AppInfo.LineKind.Version, "Version 0.1.0"), AppInfo.Changelog()[0]);
    }

    [Fact]
    public void VersionStringRules()
    {
        // A hash after '+' is cut to seven characters, one in parentheses is kept whole, and an
        // unclosed parenthesis gives null.
        Assert.Equal("5e185f8", AppInfo.Commit("0.1.13+5e185f8abc"));
        Assert.Equal("abc", AppInfo.Commit("0.1.13 (abc)"));
        Assert.Null(AppInfo.Commit("0.1.13 (abc"));
        Assert.Equal("0.2.3.31 (10324e4)", AppInfo.WithBuild("0.2.3 (10324e4)", "0.2.3.31"));
        Assert.Equal("0.2.3", AppInfo.WithBuild("0.2.3", "0.2.3"));
        // A missing part counts as zero, so "1.2+abc" reads the same as "1.2.0".
        Assert.Equal(AppInfo.ParseVersion("1.2.0"), AppInfo.ParseVersion("1.2+abc"));
        Assert.Null(AppInfo.ParseVersion("beta"));
    }
}

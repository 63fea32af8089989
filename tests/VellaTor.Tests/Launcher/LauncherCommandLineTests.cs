/*
 * Checks the launcher's command-line parsing: its two flag forms, making the profile path
 * absolute, and all-or-nothing refusal.
 */
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class LauncherCommandLineTests
{
    [Fact]
    public void Parse_ReadsBothFlagFormsAndMakesTheProfileAbsolute()
    {
        // "--profile p1" uses the space form and "--window-title=Second" uses the equals form. The
        // unknown flag is ignored, and "--multi-instance" passes when a profile is given.
        var options = LauncherCommandLine.Parse(new[] { "--profile", "p1", "--window-title=Second", "--unknown", "--multi-instance" });

        Assert.Null(options.Error);
        Assert.Equal(Path.GetFullPath("p1"), options.ProfileDirectory);
        Assert.Equal("Second", options.WindowTitle);
    }

    [Theory]
    [InlineData("--multi-instance")]
    [InlineData("--profile", " vellator://join/abc")]
    [InlineData("--window-title")]
    public void Parse_RefusesWithNoPartialValues(params string[] args)
    {
        // Each case is refused: "--multi-instance" on its own, a profile value that is a join
        // link, and a title flag with no value. Neither the profile nor the title survives an
        // error.
        var options = LauncherCommandLine.Parse(args);

        Assert.True(options.HasError);
        Assert.Null(options.ProfileDirectory);
        Assert.Null(options.WindowTitle);
    }
}

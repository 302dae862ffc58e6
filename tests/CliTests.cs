/*
 * Checks how Cli.Parse turns command-line arguments into a mode and a list of paths. No arguments
 * gives the plain window, and a recognised first argument picks a mode with any prefix or case.
 * Anything else is taken as paths to open.
 */
namespace ZipClean.Tests;

public class CliTests
{
    [Fact]
    public void NoArgumentsIsThePlainWindow()
    {
        var r = Cli.Parse(Array.Empty<string>());
        Assert.Equal(CliMode.Normal, r.Mode);
        Assert.Empty(r.Paths);
        // A null argument array is treated like an empty one.
        Assert.Equal(CliMode.Normal, Cli.Parse(null).Mode);
    }

    [Fact]
    public void FirstArgumentIsAModeWithOrWithoutItsPrefixInAnyCase()
    {
        var r = Cli.Parse(new[] { "--extract-smart", "a.zip", "b.7z" });
        Assert.Equal(CliMode.ExtractSmart, r.Mode);
        Assert.Equal(new[] { "a.zip", "b.7z" }, r.Paths);
        Assert.Equal(CliMode.Quick, Cli.Parse(new[] { "/QUICK", "x" }).Mode);
        Assert.Equal(CliMode.SetClassicMenu, Cli.Parse(new[] { "--classic-menu", "on" }).Mode);
        Assert.Equal(CliMode.CtxNames, Cli.Parse(new[] { "ctx-names" }).Mode);
    }

    [Fact]
    public void ArgumentsThatAreNoModeArePathsToOpen()
    {
        // The first argument is not a mode, so every argument is kept as a path, in order,
        // including the later "--add".
        var r = Cli.Parse(new[] { "/home/u/a.zip", "--add" });
        Assert.Equal(CliMode.Open, r.Mode);
        Assert.Equal(new[] { "/home/u/a.zip", "--add" }, r.Paths);
        Assert.Equal(CliMode.Open, Cli.Parse(new[] { "--no-such-mode" }).Mode);
    }
}

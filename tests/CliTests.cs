namespace ZipClean.Tests;

public class CliTests
{
    [Fact]
    public void NoArgumentsIsThePlainWindow()
    {
        var r = Cli.Parse(Array.Empty<string>());
        Assert.Equal(CliMode.Normal, r.Mode);
        Assert.Empty(r.Paths);
    }
}

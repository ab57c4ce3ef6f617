/*
 * Checks that theme input is trimmed and lowercased, that a blank theme becomes auto, and that
 * custom CSS given by a relative path is resolved to the file's full path and read. It also checks
 * that an unknown theme, a remote CSS path or a missing CSS file raises CliException with a code.
 * NetworkPolicyTests sets the three environment variables in four combinations and restores the
 * saved values after each case, whether its asserts pass or not.
 */
using OfficeCli.Core;

public class HtmlPreviewOptionsTests
{
    [Fact]
    public void CreateNormalizesThemeAndLoadsCssFromRelativePath()
    {
        // GetTempFileName creates the file, so the finally deletes it even when an assert fails.
        string css = Path.GetTempFileName();
        File.WriteAllText(css, "body { color: red; }");
        try
        {
            var options = HtmlPreviewOptions.Create("  Dark ", Path.GetRelativePath(Environment.CurrentDirectory, css));

            Assert.Equal("dark", options.Theme);
            Assert.Equal(css, options.CssPath);
            Assert.Equal("body { color: red; }", options.LoadCustomCss());
            // A blank theme trims to empty and is taken as auto; this Assert.Equal relies on the
            // options comparing by their values.
            Assert.Equal(new HtmlPreviewOptions("auto", null), HtmlPreviewOptions.Create(" ", null));
        }
        finally
        {
            File.Delete(css);
        }
    }

    [Fact]
    public void HtmlDataAttributeCarriesThemeOrDefault()
    {
        Assert.Equal(" data-theme=\"dark\"", HtmlPreviewTheme.HtmlDataAttribute(HtmlPreviewOptions.Create("dark")));
        Assert.Equal(" data-theme=\"auto\"", HtmlPreviewTheme.HtmlDataAttribute(null));
    }

    [Fact]
    public void UnknownThemeIsRejectedWithValidValuesAndRawInput()
    {
        var error = Assert.Throws<CliException>(() => HtmlPreviewOptions.Create("  Blue "));

        Assert.Equal("invalid_theme", error.Code);
        Assert.Equal(["auto", "light", "dark"], error.ValidValues!);
        // The message carries the input as given, spaces and case included, not the normalized
        // form.
        Assert.Contains("  Blue ", error.Message);
    }

    [Theory]
    [InlineData("https://example.invalid/theme.css")]
    [InlineData("no-such-dir/missing.css")]
    public void RemoteOrMissingCssIsRejected(string cssPath)
    {
        var error = Assert.Throws<CliException>(() => HtmlPreviewOptions.Create("auto", cssPath));

        Assert.Equal("invalid_css", error.Code);
    }
}

// The variables are process-wide, so every case that sets them stays in this one class, which xunit
// runs sequentially.
public class NetworkPolicyTests
{
    /// <summary>
    /// Read the rows this way: nothing set allows nothing; ALLOW_NETWORK alone allows network and
    /// updates; NO_NETWORK overrides ALLOW_NETWORK; SKIP_UPDATE turns off only updates. Preview
    /// assets follow the network result in every row.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, false, false)]
    [InlineData("1", null, null, true, true)]
    [InlineData("1", "1", null, false, false)]
    [InlineData("1", null, "1", true, false)]
    public void VariablesDecideNetworkAndUpdates(string? allow, string? noNetwork, string? skipUpdate, bool network, bool updates)
    {
        string[] names = ["OFFICECLI_ALLOW_NETWORK", "OFFICECLI_NO_NETWORK", "OFFICECLI_SKIP_UPDATE"];
        // Saved before any change so the finally can put each variable back; a null saved value
        // removes it again.
        string?[] saved = Array.ConvertAll(names, Environment.GetEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable(names[0], allow);
            Environment.SetEnvironmentVariable(names[1], noNetwork);
            Environment.SetEnvironmentVariable(names[2], skipUpdate);

            Assert.Equal(network, NetworkPolicy.AllowNetwork);
            Assert.Equal(network, NetworkPolicy.AllowPreviewExternalAssets);
            Assert.Equal(updates, NetworkPolicy.AllowUpdates);
        }
        finally
        {
            for (int i = 0; i < names.Length; i++)
            {
                Environment.SetEnvironmentVariable(names[i], saved[i]);
            }
        }
    }
}

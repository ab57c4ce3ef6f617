/*
 * Checks theme names and writes the chosen theme as an HTML data attribute.
 */
namespace OfficeCli.Core;

public static class HtmlPreviewTheme
{
    public static string Normalize(string? theme)
    {
        // Null or blank input becomes "auto". Case and surrounding spaces are ignored, so " Dark "
        // yields "dark".
        var value = string.IsNullOrWhiteSpace(theme) ? "auto" : theme.Trim().ToLowerInvariant();
        if (value is not ("auto" or "light" or "dark"))
        {
            throw new CliException("Invalid --theme value: " + theme + ". Valid: auto, light, dark")
            {
                Code = "invalid_theme",
                ValidValues = ["auto", "light", "dark"]
            };
        }

        return value;
    }

    public static string HtmlDataAttribute(HtmlPreviewOptions? options)
    {
        // Null options fall back to Default, which gives data-theme="auto".
        return " data-theme=\"" + HtmlPreviewHelper.HtmlEncode((options ?? HtmlPreviewOptions.Default).Theme) + "\"";
    }
}

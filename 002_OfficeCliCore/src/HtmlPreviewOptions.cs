/*
 * Builds validated options for HTML previews. Create normalizes the theme through HtmlPreviewTheme
 * and resolves an optional CSS path to an existing local file. Remote http or https URLs are
 * rejected with an invalid_css error. LoadCustomCss later reads that file's text, or returns null
 * when no path was given.
 */
namespace OfficeCli.Core;

public sealed record HtmlPreviewOptions(string Theme = "auto", string? CssPath = null)
{
    /// <summary>
    /// Shared instance with theme "auto" and no CSS; it is not passed through Create.
    /// </summary>
    public static HtmlPreviewOptions Default { get; } = new();

    public static HtmlPreviewOptions Create(string? theme, string? cssPath = null)
    {
        return new HtmlPreviewOptions(HtmlPreviewTheme.Normalize(theme), NormalizeCssPath(cssPath));
    }

    private static string? NormalizeCssPath(string? cssPath)
    {
        if (string.IsNullOrWhiteSpace(cssPath)) return null;
        var trimmed = cssPath.Trim();
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliException("Remote CSS URLs are disabled for offline previews: " + trimmed + ". Use a local CSS file.")
            {
                Code = "invalid_css"
            };
        }

        // A relative path is resolved against the current directory here, so the stored path is
        // absolute.
        var path = Path.GetFullPath(trimmed);
        if (!File.Exists(path))
        {
            throw new CliException("CSS file not found: " + path)
            {
                Code = "invalid_css"
            };
        }

        return path;
    }

    public string? LoadCustomCss()
    {
        return CssPath == null ? null : File.ReadAllText(CssPath);
    }
}

/*
 * Prints an opening html tag that carries the theme attribute, then the custom CSS; a CliException
 * prints its code and any valid values on stderr and exits with 1.
 */
using OfficeCli.Core;

// Usage: THEME [CSS-PATH]
try
{
    var options = HtmlPreviewOptions.Create(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null);
    Console.WriteLine("<html" + HtmlPreviewTheme.HtmlDataAttribute(options) + ">");
    Console.WriteLine(options.LoadCustomCss());
    return 0;
}
catch (CliException e)
{
    Console.Error.WriteLine(e.Code + ": " + e.Message);
    if (e.ValidValues != null)
    {
        Console.Error.WriteLine("valid values: " + string.Join(", ", e.ValidValues));
    }
    return 1;
}

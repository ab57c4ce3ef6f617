/*
 * Wraps WebUtility.HtmlEncode, which escapes characters such as < and & as entities.
 */
using System.Net;

namespace OfficeCli.Core;

internal static class HtmlPreviewHelper
{
    public static string HtmlEncode(string value) => WebUtility.HtmlEncode(value);
}

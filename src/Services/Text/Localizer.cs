/*
 * Loads the translated strings once from an embedded XML resource. The "resources" group whose
 * locale is "ru" is used for a Russian UI culture, and the "en" group for any other culture.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace PriroLin.Desktop.Services.Text;

internal static class Localizer
{
    internal static bool IsRightToLeft=>Culture.TextInfo.IsRightToLeft;
    /// <summary>
    /// An unknown key throws KeyNotFoundException.
    /// </summary>
    internal static string Get(string key)=>Copy[key];

    private static IReadOnlyDictionary<string,string> ReadCopy()
    {
        using Stream source=typeof(Localizer).Assembly
            .GetManifestResourceStream("PriroLin.AppProxy.strings.xml")
            ??throw new IOException("Proxy translations are missing.");
        string locale=Culture.TwoLetterISOLanguageName=="ru"?"ru":
            "en";
        // Single throws unless exactly one group matches the locale.
        return XDocument.Load(source).Root!.Elements("resources").Single(group=>(string?)
            group.Attribute("locale")==locale).Elements("string")
            .ToDictionary(item=>(string)item.Attribute("name")!,item=>item.Value);
    }
    /// <summary>
    /// Culture is declared before Copy because static initializers run in textual order and
    /// ReadCopy reads Culture.
    /// </summary>
    internal static CultureInfo Culture{get;}=CultureInfo.CurrentUICulture;
    private static readonly IReadOnlyDictionary<string,string> Copy=ReadCopy();
}

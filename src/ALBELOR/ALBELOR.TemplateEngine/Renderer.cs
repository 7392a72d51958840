/*
 * Renders templates held as AngleSharp documents against a data object and returns HTML, SVG,
 * e-mail parts or the document itself. Public entry points parse a file or string and call
 * RenderDoc, which builds an instance holding the file loader, inline-image flag and language.
 * RenderNode then walks the DOM recursively and changes it in place. It applies the source, lang
 * and if attributes and the placeholder, fragment and ref tags, and it expands
 * ${name(args):format} markers in text and attribute values. Values come from LookupWrapper and
 * are turned into text by FormatValue, which caches reflection for ToString(string).
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using ALBELOR.Sys;
namespace ALBELOR.TemplateEngine;

/// <summary>
/// Public entry points are static; RenderDoc builds the instance whose fields carry the settings
/// for one render.
/// </summary>
public class Renderer
{
    /// <summary>
    /// Maps each runtime type to its ToString(string) method, or to null when it has none, so
    /// reflection runs once per type.
    /// </summary>
    static readonly Dictionary<Type, MethodInfo> CustomToStringCache = new();

    /// <summary>
    /// Checks again under the lock so that only one thread adds a given type. The result is true
    /// only when a public ToString(string) returning string exists.
    /// </summary>
    static bool CanCustomToString(object obj, out MethodInfo? customToString)
    {
        var type = obj.GetType();
        if (!CustomToStringCache.TryGetValue(type, out customToString))
        {
            lock (CustomToStringCache)
            {
                if (!CustomToStringCache.TryGetValue(type, out customToString))
                {
                    customToString = type.GetMethod(nameof(ToString), new[] { typeof(string) });
                    if (customToString?.ReturnType != typeof(string))
                    {
                        customToString = null;
                    }

                    // A missing method also reaches here, because null?.ReturnType is null, so
                    // negative results are cached as well.
                    CustomToStringCache.Add(type, customToString);
                }
            }
        }
        return customToString != null;
    }

    static string CustomToString(object obj, string format, MethodInfo? customToString)
    {
        // Only called after CanCustomToString returned true, which is why the method is taken as
        // non-null.
        return (string)customToString!.Invoke(obj, new object[] { format })!;
    }

    /// <summary>
    /// Turns an image file name into bytes for inlining; may be null when the caller passes no
    /// loader.
    /// </summary>
    private Func<string, byte[]>? LoadFile;
    private bool InlineImages;
    /// <summary>
    /// Starting language, which Render may replace with one listed on the html element.
    /// </summary>
    private Languages Language;

    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(template))]
    public static string? ReplaceStringsInPlainText<T>(string? template, T data)
    {
        if (template == null)
            return template;
        return Replace(template, LookupWrapper.Create(data));
    }

    public static IHtmlDocument HtmlDocFromFile(string file) => HtmlDocFromString(File.ReadAllText(file));

    public static IHtmlDocument HtmlDocFromString(string html)
    {
        return new HtmlParser().ParseDocument(html);
    }

    /// <summary>
    /// Image names are resolved relative to the directory of the template file.
    /// </summary>
    static Func<string, byte[]> LoadBytesFromTemplatePathFunc(string templatePath) => fileName =>
    {
        return File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(templatePath)!, fileName));
    };

    public static IDocument RenderDocFromFile<T>(string templatePath, T data, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        return RenderDoc(HtmlDocFromFile(templatePath), data, LoadBytesFromTemplatePathFunc(templatePath), inlineImages, language);
    }

    public static void RenderEMailFromFile<T>(string templatePath, T data, out string html, out string text, out string? subject, bool inlineImages = true, Languages language = Languages.Undefined)
    {
        var doc = RenderDocFromFile(templatePath, data, inlineImages, language);

        // Only direct children of body are searched, and the tag name is compared ignoring case.
        var subjectNode = doc.Body?.Children?.FirstOrDefault(e => string.Compare(e.TagName, "subject", true) == 0);
        if (subjectNode != null)
        {
            // Removed before html and text are read, so the subject does not appear in either
            // body.
            doc.Body!.RemoveChild(subjectNode);
            subject = subjectNode.TextContent;
        }
        else
        {
            subject = null;
        }

        html = doc.DocumentElement.OuterHtml;
        // The plain-text part is the body's text content, with all tags stripped.
        text = doc.Body!.TextContent;
    }

    public static string RenderHtmlFromFile<T>(string templatePath, T data, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        return RenderDocToHtml(HtmlDocFromFile(templatePath), data, LoadBytesFromTemplatePathFunc(templatePath), inlineImages, language);
    }

    public static string RenderSvgFromFile<T>(string templatePath, T data, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        return RenderDocToSvg(HtmlDocFromFile(templatePath), data, LoadBytesFromTemplatePathFunc(templatePath), inlineImages, language);
    }

    /// <summary>
    /// Unlike RenderEMailFromFile, no subject element is extracted here.
    /// </summary>
    public static string RenderEmailFromString<T>(string html, T data, out string plainText, Func<string, byte[]>? loadFile = null, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        var doc = RenderDoc(HtmlDocFromString(html), data, loadFile, inlineImages, language);
        plainText = doc.Body!.TextContent;
        return doc.DocumentElement.OuterHtml;
    }
    public static string RenderHtmlFromString<T>(string html, T data, Func<string, byte[]>? loadFile = null, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        return RenderDocToHtml(HtmlDocFromString(html), data, loadFile, inlineImages, language);
    }

    public static string RenderSvgFromString<T>(string html, T data, Func<string, byte[]>? loadFile = null, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        return RenderDocToSvg(HtmlDocFromString(html), data, loadFile, inlineImages, language);
    }

    public static string RenderDocToHtml<T>(IHtmlDocument doc, T data, Func<string, byte[]>? loadFile = null, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        return RenderDoc(doc, data, loadFile, inlineImages, language).DocumentElement.OuterHtml;
    }

    /// <summary>
    /// The SVG must be the first element inside body; only that element's outer markup is returned.
    /// </summary>
    public static string RenderDocToSvg<T>(IHtmlDocument doc, T data, Func<string, byte[]>? loadFile = null, bool inlineImages = false, Languages language = Languages.Undefined)
        => RenderDoc(doc, data, loadFile, inlineImages, language).Body!.FirstElementChild!.OuterHtml;

    public static IHtmlDocument RenderDoc<T>(IHtmlDocument doc, T data, Func<string, byte[]>? loadFile = null, bool inlineImages = false, Languages language = Languages.Undefined)
    {
        var renderer = new Renderer
        {
            LoadFile = loadFile,
            InlineImages = inlineImages,
            Language = language == Languages.Undefined ? Local.CurrentLanguage : language,
        };
        return renderer.Render(doc, LookupWrapper.Create(data));
    }

    private IHtmlDocument Render(IHtmlDocument doc, LookupWrapper? lookup)
    {
        var htmlElement = doc.Children.OfType<IHtmlHtmlElement>().FirstOrDefault();
        // The html lang attribute lists the supported languages, separated by comma, semicolon or
        // space; codes that are not recognized become default(Languages).
        var languages = htmlElement?.Attributes["lang"]?.Value?.Split([',', ';', ' '])?.Select(LanguageFromCode)?.ToArray();
        // With lang="de,en" and a current language outside that list, rendering switches to the
        // language of the first code.
        if (languages != null && languages.Any(l => l == Language) == false)
        {
            this.Language = languages.FirstOrDefault();
        }
        // A document is not an element, so it only passes through the child loop and comes back as
        // the single result.
        return (IHtmlDocument)RenderNode(doc, lookup).FirstOrDefault()!;
    }

    private static IElement GetCleanedElementCopy(IElement element, bool removeSource = true)
    {
        var result = (IElement)element.Clone(true);
        if (removeSource)
            result.RemoveAttribute("source");
        // Removing ids from the copy and its descendants keeps ids unique and leaves
        // GetElementById pointing at the original.
        foreach (var e in result.DescendentsAndSelf<IElement>())
        {
            e.RemoveAttribute("id");
        }

        return result;
    }

    /// <summary>
    /// Returns the nodes that stand in for the node: an empty array removes it, the node itself
    /// keeps it, and other nodes replace it. The order of checks matters: placeholder, source,
    /// attributes, img, lang, if, fragment, ref, then children.
    /// </summary>
    private INode[] RenderNode(INode node, LookupWrapper? lookup)
    {
        if (node is IElement element)
        {
            string n = node.NodeName.ToLower();
            if (n == "placeholder")
            {
                var replacement = element.Attributes["replacement"]?.Value;
                if (replacement != null)
                {
                    var args = GetMethodArgs(ref replacement);
                    if (lookup?.Lookup(replacement, args) is string replacement_val)
                    {
                        // The fragment is parsed in the context of the placeholder. The inserted
                        // nodes get no marker expansion, because the parent's backward loop has
                        // already passed their positions.
                        var newNodes = new HtmlParser().ParseFragment(replacement_val, element);
                        element.ReplaceWith(newNodes.ToArray());
                    }
                }
            }

            var attr_source = element.Attributes["source"]?.Value;
            if (attr_source != null)
            {
                var args = GetMethodArgs(ref attr_source);
                // A missing lookup or a null value drops the element entirely.
                if (lookup?.Lookup(attr_source, args) is not { } value)
                    return Array.Empty<INode>();

                // Each item gets a fresh copy rendered with a lookup over that item, so markers
                // inside resolve against the item. An empty collection drops the element. The copy
                // has no source attribute, so it is not repeated again, and lang and if are
                // evaluated per item.
                return (value is System.Collections.IEnumerable items
                    ? items.Cast<object>()
                    : new[] { value })
                    .SelectMany(item => RenderNode(GetCleanedElementCopy(element), LookupWrapper.Create(item)))
                    .ToArray();
            }

            // Attributes are expanded before image inlining, so a marker in src is resolved first.
            foreach (var attr in element.Attributes)
            {
                if (TryReplace(attr.Value, lookup, out var replaced))
                    attr.Value = replaced;
            }

            if (n == "img" && InlineImages)
            {
                element.SetAttribute("src", InlineImage.InlineImageForSrc(element.GetAttribute("src")!, LoadFile));
            }

            var attr_lang = element.Attributes["lang"]?.Value;

            // The html element is excluded because Render treats its lang as the list of supported
            // languages. lang="!en" keeps an element for every language but the one that "en" maps
            // to.
            if (attr_lang != null && element is not IHtmlHtmlElement)
            {
                var negate = attr_lang.StartsWith("!");
                if (negate)
                    attr_lang = attr_lang.Substring(1);
                var state = LanguageFromCode(attr_lang) == Language;
                if (negate ? state : !state)
                    return Array.Empty<INode>();
                else
                    element.RemoveAttribute("lang");
            }

            var attr_if = element.Attributes["if"]?.Value;
            if (attr_if != null)
            {
                var negate = attr_if.StartsWith("!");
                var args = GetMethodArgs(ref attr_if);

                // The state is true for any value except null or false. The leading "!" stays on
                // the name through GetMethodArgs and is cut here, so "!HasItems" keeps the element
                // when HasItems is false or null.
                var state = lookup?.Lookup(negate ? attr_if[1..attr_if.Length] : attr_if, args)
                    is not null and (not bool or true);
                if (negate ? state : !state)
                    return Array.Empty<INode>();
                else
                    element.RemoveAttribute("if");
            }

            if (n == "fragment")
            {
                // The fragment tag is unwrapped, leaving only its rendered children.
                return element.ChildNodes.SelectMany(c => RenderNode(c, lookup)).ToArray();
            }

            if (n == "ref")
            {
                var refId = element.Attributes["idref"]?.Value;
                if (refId != null)
                {
                    // The copy keeps its source attribute, so a repeating block is expanded again
                    // with the current lookup. An unknown id or a missing idref removes the ref.
                    if (element.Owner!.GetElementById(refId) is { } refElement)
                        return RenderNode(GetCleanedElementCopy(refElement, false), lookup);
                }
                return [];
            }
        }

        if (node is IText textNode)
        {
            if (TryReplace(textNode.TextContent, lookup, out var replaced))
                textNode.TextContent = replaced;
        }

        // Runs from last to first because a child may be replaced by zero or several nodes, which
        // shifts the indices after it but not before.
        for (int i = node.ChildNodes.Length - 1; i >= 0; i--)
        {
            var child = node.ChildNodes[i];
            var replacement = RenderNode(child, lookup);
            // Skips the DOM write when the child rendered to itself.
            if (replacement.Length != 1 || replacement[0] != child)
                child.ReplaceWith(replacement);
        }

        return [node];
    }

    /// <summary>
    /// Codes that are not recognized map to default(Languages).
    /// </summary>
    static Languages LanguageFromCode(string lang) => LanguageInfo.FromCode(lang.ToLower(), false)?.Language ?? default;

    static bool TryReplace(string template, LookupWrapper? lookup, out string newContent)
    {
        newContent = Replace(template, lookup);
        // Reports true only on a change, so unchanged values are not written back.
        return newContent != template;
    }

    static string Replace(string template, LookupWrapper? lookup) => String.Join("", ReplaceMarkerFields(template, lookup));

    /// <summary>
    /// Yields literal runs and formatted values in turn; text without "${" is yielded whole.
    /// </summary>
    static IEnumerable<string> ReplaceMarkerFields(string template, LookupWrapper? lookup)
    {
        int i = 0;
        for (; ; )
        {
            var markerStart = template.IndexOf("${", i);
            if (markerStart < 0)
            {
                yield return template[i..];
                break;
            }
            if (markerStart > i)
                yield return template[i..markerStart];
            markerStart += "${".Length;

            var markerStop = markerStart - 2;
            do
            {
                // A "}}" inside a marker is an escaped brace and is skipped. In "${a}}b}" the
                // first brace is doubled, so the search resumes and stops at the last brace,
                // giving the field "a}b".
                markerStop = template.IndexOf("}", markerStop + 2);
                if (markerStop < 0)
                    throw new Exception("cannot find end marker");
            } while (markerStop < template.Length - 1 && template[markerStop + 1] == '}');
            var fieldContent = template[markerStart..markerStop].Replace("}}", "}");
            // The first colon splits off the format: "Price:0.00" gives the name Price and the
            // format 0.00.
            var markerFormat_separatorIndex = fieldContent.IndexOf(":");
            var markerName = markerFormat_separatorIndex < 0 ? fieldContent : fieldContent[..markerFormat_separatorIndex];
            var markerFormat = markerFormat_separatorIndex < 0 ? null : fieldContent[(markerFormat_separatorIndex + 1)..];
            var args = GetMethodArgs(ref markerName);
            // A null value yields nothing, so the marker disappears from the output.
            if (TryFormatValue(lookup?.Lookup(markerName, args), markerFormat, out var value))
                yield return value;
            i = markerStop + 1;
        }
    }

    static string[]? GetMethodArgs(ref string name)
    {
        // No bracket means no call and returns null, leaving the name untouched.
        var bracket = name.IndexOf("(");
        if (bracket < 0) return null;
        if (name[^1] != ')') throw new Exception("cannot find closing bracket for method call");
        var args = name[(bracket + 1)..^1];
        name = name[..bracket];
        // 'F( "x", 3 )' sets name to F and returns ["x","3"], while "F()" returns an empty array
        // rather than null.
        return args.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().Trim('"')).ToArray();
    }

    static bool TryFormatValue(object? val, string? format, out string? result)
    {
        result = null;
        if (val == null)
            return false;
        result = FormatValue(val, format);
        return true;
    }

    static string FormatValue(object val, string? format)
    {
        // Without a format, every value uses plain ToString.
        if (format == null)
            return val.ToString();
        // Listed types apply the format directly, with culture-sensitive ones using the current
        // culture. Other types use a public ToString(string) if found, as an enum does; otherwise
        // the format is ignored.
        return val switch
        {
            byte v => v.ToString(format),
            sbyte v => v.ToString(format),
            int v => v.ToString(format),
            uint v => v.ToString(format),
            short v => v.ToString(format),
            ushort v => v.ToString(format),
            long v => v.ToString(format),
            ulong v => v.ToString(format),
            float v => v.ToString(format),
            double v => v.ToString(format),
            decimal v => v.ToString(format),
            DateTime v => v.ToString(format),
            DateTimeOffset v => v.ToString(format),
            DateOnly v => v.ToString(format),
            TimeOnly v => v.ToString(format),
            Guid v => v.ToString(format),

            {} v
            when CanCustomToString(v, out var customToString)
            => CustomToString(v, format, customToString),

            _ => val.ToString()
        };
    }

    static string ReplaceFields(string template, params (string field, string null_replacement)[] fields)
    {
        var result = template;
        foreach (var (marker, replacement) in fields)
        {
            // Matches only the exact "${marker}" text, ignoring case, with no format or method
            // syntax. The value is HTML-encoded, and null becomes empty.
            result = result.Replace("${" + marker + "}", WebUtility.HtmlEncode(replacement ?? string.Empty), StringComparison.InvariantCultureIgnoreCase);
        }
        return result;
    }
}

/*
 * Checks an uploaded UTF-8 HTML file and rebuilds it as a restricted HTML5 document holding only
 * text, lists, tables and basic formatting. Normalize checks size, encoding and control
 * characters, then parses with AngleSharp while callbacks count elements and tokens, reject tags
 * outside the allow-list and cap nesting. The recursive Write then re-emits the tree, dropping
 * comments and id, class and title attributes, rejecting any other unvetted attribute or style,
 * and HTML-encoding all text and values. Each rejection throws UserOperationException through
 * Fail.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using AngleSharp.Html.Parser.Tokens;
using Belsarel.Rentalor.Core;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Belsarel.Rentalor.Office;

internal static class OfflineHtmlGuard
{
    /// <summary>
    /// The input limit is 2 MiB (2,097,152 bytes); the normalized output has its own 8 MiB limit in
    /// Normalize.
    /// </summary>
    internal const int MaximumBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The allow-list is checked twice: against each tag token while parsing, and against each
    /// element's local name in Write.
    /// </summary>
    private static readonly HashSet<string> Tags = new(StringComparer.Ordinal)
    {
        "html", "head", "body", "title", "meta", "p", "div", "span", "h1", "h2", "h3", "h4", "h5", "h6",
        "br", "hr", "b", "strong", "i", "em", "u", "s", "strike", "sub", "sup", "small", "big",
        "pre", "code", "blockquote", "ul", "ol", "li", "dl", "dt", "dd", "table", "caption", "colgroup",
        "col", "thead", "tbody", "tfoot", "tr", "th", "td"
    };
    /// <summary>
    /// Elements with no content or end tag are never pushed on the nesting stack, and Write emits
    /// no closing tag for them.
    /// </summary>
    private static readonly HashSet<string> VoidTags = new(StringComparer.Ordinal)
    {"meta", "br", "hr", "col"};
    /// <summary>
    /// When a start tag repeats the innermost open tag, the new tag replaces it on the stack
    /// instead of deepening it, so unclosed sibling items stay at one level.
    /// </summary>
    private static readonly HashSet<string> AutoCloseTags = new(StringComparer.Ordinal)
    {"p", "li", "dt", "dd", "tr", "th", "td"};
    /// <summary>
    /// Matches a 3- or 6-digit hex colour or one of the listed names. SafeStyle lowercases values
    /// first, so #FFF passes as #fff. The 100 ms timeout makes a runaway match throw.
    /// </summary>
    private static readonly Regex SafeColor = new(
        "^(#[0-9a-f]{3}([0-9a-f]{3})?|black|white|red|green|blue|gray|grey|silver|navy|teal|maroon|purple|orange|yellow)$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Runs the CPU-bound work on the thread pool; passing the token to Task.Run also keeps an
    /// already cancelled request from starting.
    /// </summary>
    internal static Task<byte[]> NormalizeAsync(byte[] bytes, CancellationToken token) =>
        Task.Run(() => Normalize(bytes, token), token);

    private static byte[] Normalize(byte[] bytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (bytes.Length <= 0 || bytes.Length > MaximumBytes)
        {
            Fail("A HTML-fájl nem lehet üres, és legfeljebb 2 MiB lehet.");
        }
        string source;
        // The strict decoder throws on any invalid byte sequence, which becomes a user-facing
        // encoding error; a leading byte-order mark is then removed.
        try { source = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw new UserOperationException("A HTML-fájlt UTF-8 kódolással kell menteni."); }
        // Rejects NUL and every control character except tab, line feed and carriage return.
        if (source.Any(c => c == '\0' || (char.IsControl(c) && c is not '\t' and not '\n' and not '\r')))
        {
            Fail("Bináris vagy vezérlőkarakteres HTML nem támogatott.");
        }
        // Holds the open non-void tag names from the token stream; it is used only to cap nesting
        // at 64 levels.
        var opened = new List<string>();
        var elementCount = 0;
        var tokenCount = 0;
        var parser = new HtmlParser(new HtmlParserOptions
        {
            IsScripting = false,
            OnCreated = (_, _) =>
            {
                token.ThrowIfCancellationRequested();
                // Counts elements as the parser creates them, stopping at 20,000.
                if (++elementCount > 20_000)
                {
                    Fail("A HTML legfeljebb 20000 elemet tartalmazhat.");
                }
            },
            OnToken = (htmlToken, _) =>
            {
                token.ThrowIfCancellationRequested();
                if (++tokenCount > 60_000)
                {
                    Fail("A HTML szerkezete túl nagy.");
                }
                if (htmlToken is not HtmlTagToken tag) { return; }
                if (!Tags.Contains(tag.Name))
                {
                    Fail($"A(z) {tag.Name} HTML-elem nem támogatott. Csak helyi szöveg, lista, táblázat és alapformázás használható.");
                }
                if (tag.Type == HtmlTokenType.StartTag && !VoidTags.Contains(tag.Name))
                {
                    // For example, with <ul><li>a<li>b the stack is [ul, li] after the first li;
                    // the second li pops that entry and pushes again, leaving [ul, li].
                    if (AutoCloseTags.Contains(tag.Name) && opened.LastOrDefault() == tag.Name)
                    {
                        opened.RemoveAt(opened.Count - 1);
                    }
                    opened.Add(tag.Name);
                    if (opened.Count > 64) { Fail("A HTML legfeljebb 64 szinten ágyazható egymásba."); }
                }
                if (tag.Type == HtmlTokenType.EndTag)
                {
                    // An end tag removes the nearest matching open tag and everything opened after
                    // it; an end tag with no match leaves the stack unchanged.
                    var index = opened.LastIndexOf(tag.Name);
                    if (index >= 0)
                    {
                        opened.RemoveRange(index, opened.Count - index);
                    }
                }
            }
        });
        using var document = parser.ParseDocument(source);
        // A missing doctype is allowed; one that is present must be exactly <!DOCTYPE html>, with
        // no public or system identifier.
        if (document.Doctype is { } type &&
            (type.Name != "html" || type.PublicIdentifier.Length != 0 || type.SystemIdentifier.Length != 0))
        {
            Fail("Csak HTML5 dokumentumtípus támogatott; külső DTD nem használható.");
        }
        if (document.Body is null || string.IsNullOrWhiteSpace(document.Body.TextContent))
        {
            Fail("A HTML-dokumentum nem tartalmaz nyomtatható szöveget.");
        }
        var builder = new StringBuilder("<!DOCTYPE html>");
        Write(document.DocumentElement, builder, token, 0);
        var result = new UTF8Encoding(false).GetBytes(builder.ToString());
        // Encoding can make text several times longer (one & becomes &amp;), so the result gets a
        // separate, larger limit.
        if (result.Length > 8 * 1024 * 1024) { Fail("A normalizált HTML túl nagy."); }
        return result;
    }

    /// <summary>
    /// Appends a node and its subtree. Depth counts from the html element at 0, so more than 65
    /// nested levels fail.
    /// </summary>
    private static void Write(INode node, StringBuilder output, CancellationToken token, int depth)
    {
        token.ThrowIfCancellationRequested();
        if (depth > 64) { Fail("A HTML megjelenítési szerkezete túl mély."); }
        if (node is IText text) { output.Append(WebUtility.HtmlEncode(text.Data)); return; }
        if (node is IComment) { return; }
        if (node is not IElement)
        {
            Fail("Nem támogatott HTML-szerkezet.");
        }
        var element = (IElement)node;
        if (element.NamespaceUri != "http://www.w3.org/1999/xhtml" || !Tags.Contains(element.LocalName))
        {
            Fail("Nem támogatott HTML-szerkezet vagy idegen névtér.");
        }
        var name = element.LocalName;
        // A meta element is accepted only with a lone charset=utf-8 attribute and is never copied;
        // a single charset meta is written after the head start tag instead.
        if (name == "meta")
        {
            var charset = element.GetAttribute("charset");
            if (element.Attributes.Length != 1 || charset is null ||
                !charset.Equals("utf-8", StringComparison.OrdinalIgnoreCase))
            {
                Fail("Csak UTF-8 charset HTML-metaelem támogatott; átirányítás és aktív metaadat nem.");
            }
            return;
        }
        output.Append('<').Append(name);
        // Each attribute must match one branch below or the whole document is rejected; only id,
        // class and title are skipped silently.
        foreach (var attribute in element.Attributes)
        {
            token.ThrowIfCancellationRequested();
            var attributeName = attribute.LocalName;
            var value = attribute.Value;
            if (attribute.NamespaceUri is not null || attribute.Prefix is not null || value.Length > 2048)
            {
                Fail("Nem támogatott vagy túl hosszú HTML-attribútum.");
            }
            if (attributeName is "id" or "class" or "title")
            {
                // Accepted but not written to the output.
                continue;
            }
            else if (attributeName == "style")
            {
                value = SafeStyle(value);
            }
            else if (attributeName == "lang" &&
                Regex.IsMatch(value, "^[a-zA-Z]{2,8}(-[a-zA-Z0-9]{1,8}){0,2}$",
                    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            {
                // tag and attribute value have already been validated.
            }
            else if (attributeName == "dir" && value is "ltr" or "rtl")
            {
                // tag and attribute value have already been validated.
            }
            else if (attributeName == "align" && value is "left" or "center" or "right" or "justify")
            {
                // tag and attribute value have already been validated.
            }
            else if (attributeName is "colspan" or "rowspan" && name is "td" or "th" &&
                int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var span) && span is >= 1 and <= 100)
            {
                value = span.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (attributeName is "border" or "cellpadding" or "cellspacing" && name == "table" &&
                int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var metric) && metric is >= 0 and <= 20)
            {
                value = metric.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // This branch is also reached when a known name has a disallowed value or sits on
                // the wrong element, such as colspan on a div.
                throw new UserOperationException($"A(z) {attributeName} HTML-attribútum nem támogatott. Külső/lokális hivatkozás és aktív tartalom nem használható.");
            }
            // Each kept value, including a rebuilt style, is HTML-encoded inside double quotes, so
            // a quote in it cannot end the attribute.
            output.Append(' ').Append(attributeName).Append("=\"").Append(WebUtility.HtmlEncode(value)).Append('"');
        }
        output.Append('>');
        // Inserts the document's only charset declaration, directly after the head start tag.
        if (name == "head") { output.Append("<meta charset=\"UTF-8\">"); }
        foreach (var child in element.ChildNodes)
        {
            Write(child, output, token, depth + 1);
        }
        if (!VoidTags.Contains(name)) { output.Append("</").Append(name).Append('>'); }
    }

    /// <summary>
    /// Rebuilds a style attribute from allowed property and value pairs, lowercased and joined by
    /// ';'. For example, "Color: RED ; font-size:12pt" becomes "color:red;font-size:12pt".
    /// </summary>
    private static string SafeStyle(string value)
    {
        // Empty declarations from doubled or trailing semicolons are skipped, so "color:red;;"
        // yields one declaration.
        var declarations = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (declarations.Length > 24) { Fail("Túl sok inline HTML-formázási szabály."); }
        var result = new List<string>();
        foreach (var declaration in declarations)
        {
            var colon = declaration.IndexOf(':');
            if (colon <= 0) { Fail("Hibás inline HTML-formázás."); }
            var property = declaration[..colon].Trim().ToLowerInvariant();
            var item = declaration[(colon + 1)..].Trim().ToLowerInvariant();
            var safe = property switch
            {
                "color" or "background-color" => SafeColor.IsMatch(item),
                "font-size" => Length(item, 8, 72),
                "font-weight" => item is "normal" or "bold",
                "font-style" => item is "normal" or "italic",
                "font-family" => item is "serif" or "sans-serif" or "monospace",
                "text-align" => item is "left" or "right" or "center" or "justify",
                "text-decoration" => item is "none" or "underline" or "line-through",
                "white-space" => item is "normal" or "pre" or "pre-wrap",
                "margin-left" or "margin-top" or "margin-bottom" or "margin-right" => Length(item, 0, 72),
                "border-collapse" => item is "collapse" or "separate",
                _ => false
            };
            if (!safe) { Fail($"A(z) {property} formázás vagy annak értéke nem támogatott. CSS-fájl, URL, függvény és beágyazott stíluslap nem használható."); }
            result.Add(property + ":" + item);
        }
        return string.Join(';', result);
    }

    /// <summary>
    /// Accepts a number with a pt or px suffix inside the given range. The suffix is not converted,
    /// so 12px and 12pt meet the same bounds. AllowDecimalPoint admits "12.5pt" but rejects signs
    /// and exponents such as "1e1pt".
    /// </summary>
    private static bool Length(string value, double minimum, double maximum) =>
        (value.EndsWith("pt", StringComparison.Ordinal) || value.EndsWith("px", StringComparison.Ordinal)) &&
        double.TryParse(value[..^2], System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var size) &&
        double.IsFinite(size) && size >= minimum && size <= maximum;

    /// <summary>
    /// DoesNotReturn tells nullable flow analysis that code after a Fail call is unreachable.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(string message) => throw new UserOperationException(message);
}

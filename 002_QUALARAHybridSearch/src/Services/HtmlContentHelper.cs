using System.Text;
using HtmlAgilityPack;

namespace QUALARA.HybridSearch.Services
{
    /// <summary>
    /// Turns HTML content (product descriptions, meta texts) into plain text for the
    /// Lucene index and for the embedding text.
    /// </summary>
    public static class HtmlContentHelper
    {
        // Elements whose content is never visible text.
        private static readonly HashSet<string> _skippedElements = new(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "noscript", "template", "head", "title", "svg", "iframe", "object", "canvas"
        };

        // Elements that separate words: their start and end become a space, so
        // "<p>Foo</p><p>Bar</p>" reads "Foo Bar" and not "FooBar".
        private static readonly HashSet<string> _blockElements = new(StringComparer.OrdinalIgnoreCase)
        {
            "address", "article", "aside", "blockquote", "br", "dd", "div", "dl", "dt", "fieldset", "figcaption",
            "figure", "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6", "header", "hr", "li", "main", "nav",
            "ol", "p", "pre", "section", "table", "tbody", "td", "tfoot", "th", "thead", "tr", "ul", "img", "option"
        };

        /// <summary>
        /// Strips all markup from <paramref name="html"/>: drops scripts, styles and comments,
        /// decodes entities (&amp;amp;, &amp;nbsp;, &amp;uuml; …), separates block elements by a
        /// space and collapses whitespace. Returns an empty string for null or empty input.
        /// </summary>
        public static string ExtractPlainText(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            // Plain text without markup or entities: only the whitespace needs collapsing.
            if (html.IndexOf('<') < 0 && html.IndexOf('&') < 0)
            {
                return CollapseWhitespace(html);
            }

            var doc = new HtmlDocument
            {
                OptionFixNestedTags = true
            };
            doc.LoadHtml(html);

            var sb = new StringBuilder(html.Length);
            AppendText(doc.DocumentNode, sb);

            return CollapseWhitespace(sb.ToString());
        }

        private static void AppendText(HtmlNode node, StringBuilder sb)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    return;

                case HtmlNodeType.Text:
                    sb.Append(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text));
                    return;

                case HtmlNodeType.Element:
                    if (_skippedElements.Contains(node.Name))
                    {
                        return;
                    }
                    break;
            }

            var isBlock = node.NodeType == HtmlNodeType.Element && _blockElements.Contains(node.Name);
            if (isBlock)
            {
                sb.Append(' ');
            }

            // An image says what it shows through its alt text.
            if (node.NodeType == HtmlNodeType.Element && node.Name.Equals("img", StringComparison.OrdinalIgnoreCase))
            {
                var alt = node.GetAttributeValue("alt", null);
                if (!string.IsNullOrWhiteSpace(alt))
                {
                    sb.Append(HtmlEntity.DeEntitize(alt));
                }
            }

            foreach (var child in node.ChildNodes)
            {
                AppendText(child, sb);
            }

            if (isBlock)
            {
                sb.Append(' ');
            }
        }

        private static string CollapseWhitespace(string text)
        {
            var sb = new StringBuilder(text.Length);
            var pendingSpace = false;

            foreach (var c in text)
            {
                // char.IsWhiteSpace covers \u00A0 (&nbsp;) as well.
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    pendingSpace = sb.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = false;
                }

                sb.Append(c);
            }

            return sb.ToString();
        }
    }
}

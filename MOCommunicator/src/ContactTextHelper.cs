/*
 * Converts contact text that may arrive as RTF, HTML or plain text into plain text.
 * StripToPlainText picks the format from the leading characters and hands the text to StripRtf or
 * StripHtml, then collapses spacing on whatever comes back. StripHtml scans characters once. It
 * drops tags, turns block tags into newlines and table cells into tabs, discards the bodies of
 * script-like elements, and decodes entities through DecodeHtmlEntity. StripRtf walks groups and
 * control words, with a stack that records whether each enclosing group is being skipped. Because
 * of that stack, header tables and other destinations produce no text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MOCommunicator
{
    public static class ContactTextHelper
    {
        /// <summary>
        /// Returns null for null or whitespace input, and also when nothing printable remains after
        /// stripping, so callers get either null or non-blank text.
        /// </summary>
        public static string StripToPlainText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // NUL characters are removed before Trim so that NUL padding cannot hide the "{\rtf"
            // prefix or leading whitespace.
            string trimmed = raw.Replace("\0", string.Empty).Trim();

            // HTML is recognised only when the first non-space characters are "<!" or "<h" (as in
            // "<!DOCTYPE" or "<html"). A fragment that begins "<p>" therefore passes through with
            // its tags intact.
            if (trimmed.StartsWith("{\\rtf", StringComparison.OrdinalIgnoreCase))
                trimmed = StripRtf(trimmed);
            else if (Regex.IsMatch(trimmed, @"^\s*<[!h]", RegexOptions.IgnoreCase))
            {
                trimmed = StripHtml(trimmed);
            }

            // Only runs of two or more spaces or tabs collapse. For example "a\t\tb" becomes "a
            // b", while a single tab from a table cell stays.
            trimmed = Regex.Replace(trimmed, @"[ \t]{2,}", " ");
            // Three or more line breaks become exactly "\n\n", so "a\r\n\r\n\r\nb" gives "a\n\nb".
            // Runs of one or two breaks keep their original form.
            trimmed = Regex.Replace(trimmed, @"(\r?\n){3,}", "\n\n");
            trimmed = trimmed.Trim();

            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }

        /// <summary>
        /// Raw \r and \n in the markup are dropped further down, so every line break in the output
        /// comes from a block tag.
        /// </summary>
        private static string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return null;

            var result = new StringBuilder();
            int i = 0, length = html.Length;

            // The newline is emitted for opening and closing forms alike, so "<p>a</p><p>b</p>"
            // yields "\na\n\nb\n", which the caller then trims.
            var blockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "p", "div", "br", "hr", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6",
                "blockquote", "pre", "ul", "ol", "table", "thead", "tbody", "tfoot", "section",
                "article", "header", "footer", "nav"
            };

            // meta and link are void elements with no close tag, so they are not skip tags: the
            // tag itself is dropped like any other.
            var skipTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "script", "style", "head", "noscript"
            };

            // Holds the name of the skip tag whose body is being discarded; it is null during
            // normal scanning.
            string skipContentForTag = null;

            while (i < length)
            {
                if (skipContentForTag != null)
                {
                    // The close tag is matched as a prefix and case-insensitively. If it is
                    // absent, everything after the opening tag is discarded and the loop ends.
                    var closeIdx = html.IndexOf("</" + skipContentForTag, i, StringComparison.OrdinalIgnoreCase);
                    if (closeIdx < 0) break;
                    var gtIdx = html.IndexOf('>', closeIdx);
                    // Resumes just past the closing tag's '>'. With no '>', scanning stops.
                    i = gtIdx < 0 ? length : gtIdx + 1;
                    skipContentForTag = null;
                    continue;
                }

                char c = html[i];

                if (c == '<')
                {
                    i++;
                    // A '<' at the very end of the input is dropped.
                    if (i >= length) break;
                    bool isClosing = html[i] == '/';
                    if (isClosing) i++;

                    var nameBuilder = new StringBuilder();
                    // The name ends at '>', whitespace or '/', so "<br/>" and "<BR class=x>" both
                    // give "br" and their attributes are ignored.
                    while (i < length && html[i] != '>' && html[i] != ' ' && html[i] != '\t'
                           && html[i] != '\r' && html[i] != '\n' && html[i] != '/')
                    {
                        nameBuilder.Append(html[i]);
                        i++;
                    }

                    var tagName = nameBuilder.ToString().ToLowerInvariant().Trim();

                    // Skip to end of tag
                    int gt = html.IndexOf('>', i);
                    // Jumps past the first '>' after the name. An unterminated tag discards the
                    // rest of the input.
                    i = gt < 0 ? length : gt + 1;

                    // Empty names, as in "<>" or "</ >", produce no output.
                    if (string.IsNullOrWhiteSpace(tagName))
                        continue;

                    // Only an opening skip tag starts skipping; a stray closing one is simply
                    // dropped.
                    if (!isClosing && skipTags.Contains(tagName))
                    {
                        skipContentForTag = tagName;
                        continue;
                    }

                    if (blockTags.Contains(tagName))
                        result.Append('\n');

                    // Cells add a tab while rows already add a newline through "tr", so
                    // "<tr><td>a<td>b" gives "\n\ta\tb".
                    if (tagName == "td" || tagName == "th")
                        result.Append('\t');
                    
                    continue;
                }

                if (c == '&')
                {
                    var semicolonIdx = html.IndexOf(';', i);
                    // An entity is taken only when its ';' lies within ten characters of the '&',
                    // e.g. "&hellip;" spans 7; otherwise the '&' is kept as a literal.
                    if (semicolonIdx > 0 && (semicolonIdx - i) <= 10)
                    {
                        // The entity string includes both the '&' and the ';', which is the form
                        // DecodeHtmlEntity expects.
                        var entity = html.Substring(i, semicolonIdx - i + 1);
                        result.Append(DecodeHtmlEntity(entity));
                        i = semicolonIdx + 1;
                        continue;
                    }
                }

                // Reached by ordinary text and also by an '&' whose ';' is missing or too far
                // away; that '&' is copied as a literal.
                if (c != '\r' && c != '\n')
                    result.Append(c);
                i++;
            }

            return result.ToString();
        }

        /// <summary>
        /// Named entities match case-insensitively because the string is lowercased first. Anything
        /// still unresolved after the numeric forms loses its '&amp;' and ';', so "&amp;foo;"
        /// becomes "foo".
        /// </summary>
        private static string DecodeHtmlEntity(string entity)
        {
            switch (entity.ToLowerInvariant())
            {
                case "&nbsp;": return " ";
                case "&amp;": return "&";
                case "&lt;": return "<";
                case "&gt;": return ">";
                case "&quot;": return "\"";
                case "&apos;": return "'";
                case "&mdash;": return "—";
                case "&ndash;": return "–";
                case "&lsquo;": return "‘";
                case "&rsquo;": return "’";
                case "&ldquo;": return "“";
                case "&rdquo;": return "”";
                case "&bull;": return "•";
                case "&hellip;": return "…";
                case "&trade;": return "™";
                case "&reg;": return "®";
                case "&copy;": return "©";
                case "&cent;": return "¢";
                case "&pound;": return "£";
                case "&euro;": return "€";
                case "&yen;": return "¥";
            }

            // Decimal form: "&#8212;" gives substring "8212". A surrogate half is kept as that
            // char, so a pair of them ("&#55357;&#56832;") gives the one character; other
            // out-of-range values fall through to the name fallback.
            if (entity.StartsWith("&#") && !entity.StartsWith("&#x") && entity.EndsWith(";"))
            {
                var numStr = entity.Substring(2, entity.Length - 3);
                if (int.TryParse(numStr, out int cp))
                {
                    if (cp >= 0xD800 && cp <= 0xDFFF)
                        return ((char)cp).ToString();
                    try { return char.ConvertFromUtf32(cp); } catch { }
                }
            }

            // Hex form: "&#x2014;" gives "2014" parsed base 16; parse or range failures fall
            // through to the name fallback.
            if (entity.StartsWith("&#x", StringComparison.OrdinalIgnoreCase) && entity.EndsWith(";"))
            {
                var hexStr = entity.Substring(3, entity.Length - 4);
                try
                {
                    var cp = Convert.ToInt32(hexStr, 16);
                    return char.ConvertFromUtf32(cp);
                }
                catch { }
            }

            // Also catches numeric forms that failed to parse, e.g. "&#xZZ;" becomes "#xZZ".
            return entity.Trim(new[] { '&', ';' });
        }

        /// <summary>
        /// inSkipGroup marks text inside a group to discard. Each '{' pushes the outer state and
        /// each '}' restores it, so skipping ends exactly where the skipped group closes.
        /// </summary>
        private static string StripRtf(string rtf)
        {
            var result = new StringBuilder();
            int i = 0, length = rtf.Length;
            bool inSkipGroup = false;
            var groupSkipStack = new Stack<bool>();

            while (i < length)
            {
                char c = rtf[i];

                if (c == '{')
                {
                    groupSkipStack.Push(inSkipGroup);
                    // A "{\*" group is an ignorable destination. Nested groups inside it inherit
                    // true through the push, so the whole subtree is skipped.
                    if (i + 2 < length && rtf[i + 1] == '\\' && rtf[i + 2] == '*')
                    {
                        inSkipGroup = true;
                        i += 3;
                    }
                    else
                    {
                        // Peeks at the group's first control word without consuming it. Only the
                        // '{' is stepped over, and the word is then either skipped as part of the
                        // group or handled by the backslash branch below.
                        if (!inSkipGroup && i + 1 < length && rtf[i + 1] == '\\')
                        {
                            int j = i + 2;
                            var kw = new StringBuilder();
                            while (j < length && char.IsLetter(rtf[j]))
                            {
                                kw.Append(rtf[j]);
                                j++;
                            }
                            switch (kw.ToString().ToLowerInvariant())
                            {
                                case "fonttbl":
                                case "colortbl":
                                case "stylesheet":
                                case "listtable":
                                case "listoverridetable":
                                case "revtbl":
                                case "rsidtbl":
                                case "mmathpr":
                                case "themedata":
                                case "colorschememapping":
                                case "datastore":
                                case "latentstyles":
                                case "pnseclvl":
                                case "info":
                                case "pict":
                                    inSkipGroup = true;
                                    break;
                            }
                        }
                        i++;
                    }
                }
                else if (c == '}')
                {
                    // An unmatched '}' with an empty stack resets skipping to false instead of
                    // throwing.
                    inSkipGroup = groupSkipStack.Count > 0 ? groupSkipStack.Pop() : false;
                    i++;
                }
                else if (inSkipGroup)
                {
                    i++;
                }
                else if (c == '\\')
                {
                    i++;
                    if (i >= length) break;
                    char nc = rtf[i];

                    // Escaped backslash and braces become literals; "\~" becomes a non-breaking
                    // space, "\-" (optional hyphen) is dropped, and "\_" becomes a plain '-'.
                    if (nc == '\\') { result.Append('\\'); i++; }
                    else if (nc == '{') { result.Append('{'); i++; }
                    else if (nc == '}') { result.Append('}'); i++; }
                    else if (nc == '~') { result.Append('\u00A0'); i++; }
                    else if (nc == '-') { i++; }
                    else if (nc == '_') { result.Append('-'); i++; }
                    else if (nc == '\n' || nc == '\r')
                    {
                        // A backslash followed by a line break acts like \par.
                        result.Append('\n');
                        i++;
                        // This extra check also consumes the '\n' of "\r\n", so that pair yields a
                        // single newline.
                        if (i < length && rtf[i] == '\n') i++;
                    }
                    else if (nc == 'u' && i + 1 < length && (char.IsDigit(rtf[i + 1]) || rtf[i + 1] == '-'))
                    {
                        i++;
                        int sign = 1;
                        if (rtf[i] == '-') { sign = -1; i++; }
                        int codepoint = 0;
                        while (i < length && char.IsDigit(rtf[i]))
                        {
                            codepoint = codepoint * 10 + (rtf[i] - '0');
                            i++;
                        }
                        int val = sign * codepoint;
                        if (val < 0) val += 65536;
                        // Values in the surrogate range append nothing.
                        if ((val < 0xD800 || val > 0xDFFF))
                            result.Append(char.ConvertFromUtf32(val));
                        if (i < length && rtf[i] == '\\' && i + 1 < length && rtf[i + 1] == '\'')
                            i += 4; // skip expected escape of replacement char
                        else if (i < length && rtf[i] != '\\' && rtf[i] != '{' && rtf[i] != '}')
                            i++;
                    }
                    else if (nc == '\'' && i + 2 < length)
                    {
                        i++;
                        var hex = rtf.Substring(i, 2);
                        i += 2;
                        try { result.Append((char)Convert.ToInt32(hex, 16)); } catch { }
                    }
                    else if (char.IsLetter(nc))
                    {
                        // A control word is read as its letters, an optional signed number and one
                        // delimiting space. For example "\fs24 Hello" consumes "\fs24 " and leaves
                        // "Hello" as text.
                        var kw = new StringBuilder();
                        while (i < length && char.IsLetter(rtf[i]))
                        {
                            kw.Append(rtf[i]);
                            i++;
                        }
                        if (i < length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                        {
                            if (rtf[i] == '-') i++;
                            while (i < length && char.IsDigit(rtf[i])) i++;
                        }
                        if (i < length && rtf[i] == ' ') i++;

                        switch (kw.ToString().ToLowerInvariant())
                        {
                            // \pard also emits a newline, so "\par\pard" gives two newlines; the
                            // caller later reduces longer runs.
                            case "par":
                            case "pard":
                            case "sect":
                            case "page":
                            case "line":
                            case "lbrdr":
                                result.Append('\n');
                                break;
                            case "tab":
                                result.Append('\t');
                                break;
                            case "emdash": result.Append('—'); break;
                            case "endash": result.Append('–'); break;
                            case "lquote": result.Append('‘'); break;
                            case "rquote": result.Append('’'); break;
                            case "ldblquote": result.Append('“'); break;
                            case "rdblquote": result.Append('”'); break;
                            case "bullet": result.Append('•'); break;
                        }
                    }
                    else i++;
                }
                else
                {
                    // Raw line breaks in RTF source are formatting only, not text.
                    if (c != '\r' && c != '\n')
                        result.Append(c);
                    i++;
                }
            }

            return result.ToString();
        }
    }
}

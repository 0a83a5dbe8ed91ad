/*
 * Converts HTML text into plain text with CRLF line breaks through a chain of regular-expression
 * replacements. Block, list and table tags become line breaks, tabs and text markers, and head,
 * script, style and comments are dropped before every remaining tag is stripped and entities are
 * decoded. Patterns live in static fields that _open builds lazily on the first conversion that
 * needs them. Prepare keeps them cached across calls until Release; without Prepare, each call
 * frees them in its finally block. Prepare_PRE_Tags shields preformatted blocks before whitespace
 * is collapsed, and Resolve_PRE_Tags restores them before the catch-all tag strip.
 */
using System;
using Renvaren.Data.SQLite;

namespace MobileCrm.Data
{
	/// <summary>
	/// All members are static, so every caller shares the cached patterns and the is_opened flag.
	/// </summary>
	public static class HtmlTools
    {
        #region private static char[] str_...
        /// <summary>
        /// Lowercase ASCII tag prefixes for AsciiIndexOf_i. They are set and cleared together with
        /// the regex fields, and a null str_pre marks the whole set as not built.
        /// </summary>
        private static char[] str_pre;
        private static char[] str_end_pre;
        private static char[] str_head;
        private static char[] str_script;
        private static char[] str_style;
        private static char[] str_span;
        private static char[] str_td;
        private static char[] str_br;
        private static char[] str_li;
        private static char[] str_dt;
        private static char[] str_dd;
        private static char[] str_hr;
        private static char[] str_h;
        private static char[] str_div;
        private static char[] str_tr;
        private static char[] str_href;
        #endregion

        #region private static Regex regex_...
        /// <summary>
        /// Built on demand by RegexStripHTML, not by _open, and not cleared by Release;
        /// RegexStripHTML drops it itself when is_opened is false.
        /// </summary>
        private static System.Text.RegularExpressions.Regex regex_any_html_tag;
        private static System.Text.RegularExpressions.Regex regex_pre;
        private static System.Text.RegularExpressions.Regex regex_end_pre;
        private static System.Text.RegularExpressions.Regex regex_repeating_spaces;
        private static System.Text.RegularExpressions.Regex regex_comments;
        private static System.Text.RegularExpressions.Regex regex_head;
        private static System.Text.RegularExpressions.Regex regex_script;
        private static System.Text.RegularExpressions.Regex regex_style;
        private static System.Text.RegularExpressions.Regex regex_span;
        private static System.Text.RegularExpressions.Regex regex_end_span;
        private static System.Text.RegularExpressions.Regex regex_td;
        private static System.Text.RegularExpressions.Regex regex_br;
        private static System.Text.RegularExpressions.Regex regex_li;
        private static System.Text.RegularExpressions.Regex regex_dt;
        private static System.Text.RegularExpressions.Regex regex_dd;
        private static System.Text.RegularExpressions.Regex regex_hr;
        private static System.Text.RegularExpressions.Regex regex_h1;
        private static System.Text.RegularExpressions.Regex regex_h2;
        private static System.Text.RegularExpressions.Regex regex_hx;
        private static System.Text.RegularExpressions.Regex regex_div;
        private static System.Text.RegularExpressions.Regex regex_tr;
        private static System.Text.RegularExpressions.Regex regex_para;
        private static System.Text.RegularExpressions.Regex regex_end_para;
        private static System.Text.RegularExpressions.Regex regex_href1;
        private static System.Text.RegularExpressions.Regex regex_href2;
        private static System.Text.RegularExpressions.Regex regex_tab1;
        private static System.Text.RegularExpressions.Regex regex_tab2;
        private static System.Text.RegularExpressions.Regex regex_tab3;
        private static System.Text.RegularExpressions.Regex regex_tab4;
        private static System.Text.RegularExpressions.Regex regex_tab5;
        private static System.Text.RegularExpressions.Regex regex_lines;
        #endregion

        /// <summary>
        /// True between Prepare and Release; while false, each conversion frees the patterns it
        /// built before returning.
        /// </summary>
        static private bool is_opened;

        #region private static bool HasSubstring_i (...)
        /// <summary>
        /// Used to skip a regex pass when its tag prefix cannot occur in the text.
        /// </summary>
        private static bool HasAsciiSubstring_i(string str, char[] sub)
        {
            return AsciiIndexOf_i(str, sub, 0) >= 0;
        }

        private static int AsciiIndexOf_i(string str, char[] ss, int ind)
        {
            int len_ss = ss.Length;
            // This is the last start index at which the whole pattern still fits. When str is
            // shorter than the pattern it is negative, the loop never runs, and the result is -1.
            int len_tot = str.Length - len_ss;
            var first = (byte)ss[0];

            for (int i = ind; i <= len_tot; i++)
			{
				// OR-ing with 32 folds 'A'-'Z' onto 'a'-'z'. That gives a case-insensitive match
				// only because each pattern is lowercase and its punctuation (<, /, >, =) already
				// has that bit set.
				if ((str[i] | 32) == first)
				{
					for (int j = 1; j < len_ss; j++)
					{
						if ((str[i + j] | 32) != ss[j]) { break; }

						// A match is returned only from inside this loop, so a pattern needs at
						// least two characters. For "<PRE>x" against "<pre>", i = 0 passes j = 1
						// to 4 and returns 0.
						if (j == (len_ss - 1)) { return i; }
					}
				}
			}

			return -1;
        }
        #endregion

        #region private static void _open ()
        /// <summary>
        /// Builds every str_ and regex_ field except regex_any_html_tag. A non-null str_pre means
        /// the set is already built, so repeated calls do nothing until Release clears them.
        /// </summary>
        private static void _open ()
        {
            if (str_pre != null) { return; }

            str_pre    = "<pre>".ToCharArray();
            str_end_pre= "</pre>".ToCharArray();
            str_head   = "<head".ToCharArray();
            str_script = "<script".ToCharArray();
            str_style  = "<style".ToCharArray();
            str_span   = "<span".ToCharArray();
            str_td     = "<td".ToCharArray();
            str_br     = "<br".ToCharArray();
            str_li     = "<li".ToCharArray();
            str_dt     = "<dt".ToCharArray();
            str_dd     = "<dd".ToCharArray();
            str_hr     = "<hr".ToCharArray();
            str_h      = "<h".ToCharArray();
            str_div    = "<div".ToCharArray();
            str_tr     = "<tr".ToCharArray();
            str_href   = "href=".ToCharArray();

            regex_pre              = new System.Text.RegularExpressions.Regex("<pre>",             System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_end_pre          = new System.Text.RegularExpressions.Regex("</pre>",            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Shrinks two or more spaces to one. It runs only after tabs and line breaks have been
            // turned into spaces.
            regex_repeating_spaces = new System.Text.RegularExpressions.Regex(" [ ]+");
            // None of the .*? patterns use Singleline, so '.' does not cross a newline. They rely
            // on line breaks having already been replaced with spaces, which lets a multi-line
            // comment, head or script block match.
            regex_comments         = new System.Text.RegularExpressions.Regex("<!--.*?-->");
            regex_head             = new System.Text.RegularExpressions.Regex(@"<head\b[^>]*>.*?</head>",   System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_script           = new System.Text.RegularExpressions.Regex(@"<script\b[^>]*>.*?</script>",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_style            = new System.Text.RegularExpressions.Regex(@"<style\b[^>]*>.*?</style>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_span             = new System.Text.RegularExpressions.Regex(@"<span\b[^>]*>",    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_end_span         = new System.Text.RegularExpressions.Regex(@"</span>",          System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_td               = new System.Text.RegularExpressions.Regex(@"<td[^>]*>",        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_br               = new System.Text.RegularExpressions.Regex(@"<br\b[^>]*>",      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_li               = new System.Text.RegularExpressions.Regex(@"<li\b[^>]*>",      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_dt               = new System.Text.RegularExpressions.Regex(@"<dt\b[^>]*>",      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_dd               = new System.Text.RegularExpressions.Regex(@"<dd\b[^>]*>",      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_hr               = new System.Text.RegularExpressions.Regex(@"<hr\b[^>]*>",      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_h1               = new System.Text.RegularExpressions.Regex(@"<h1\b[^>]*>(.*?)</h1>",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_h2               = new System.Text.RegularExpressions.Regex(@"<h2\b[^>]*>(.*?)</h2>",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Covers levels 3 to 9; the closing tag accepts any single character after "</h".
            regex_hx               = new System.Text.RegularExpressions.Regex(@"<h[3-9]\b[^>]*>(.*?)</h.>",         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_div              = new System.Text.RegularExpressions.Regex(@"<div[^>]*>",                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_tr               = new System.Text.RegularExpressions.Regex(@"<tr[^>]*>",                     System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The atomic group with \b keeps <pre> and <param> from matching. For <param>, "para"
            // matches, \b then fails before 'm', and the group does not retry the shorter "p".
            regex_para             = new System.Text.RegularExpressions.Regex(@"<(?>para|p)\b[^>]*>",           System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_end_para         = new System.Text.RegularExpressions.Regex(@"<(?>/para|/p)>",                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Matches links whose visible text equals the href value through the backreference \1,
            // so they become just [url]; regex_href2 handles every other link as text[url].
            regex_href1            = new System.Text.RegularExpressions.Regex(@"<a\b[^>]*href=\s*""([^""]*)""[^>]*>(\1)</a>",     System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            regex_href2            = new System.Text.RegularExpressions.Regex(@"<a\b[^>]*href=\s*""([^""]*)""[^>]*>(.*?)</a>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // These remove spaces between a tab and a tab or line break, turn a tab-only line into
            // a blank line, and shrink leading tabs on a line to one.
            regex_tab1             = new System.Text.RegularExpressions.Regex("\t[ ]+\t");
            regex_tab2             = new System.Text.RegularExpressions.Regex("\t[ ]+\r");
            regex_tab3             = new System.Text.RegularExpressions.Regex("\r[ ]+\t");
            regex_tab4             = new System.Text.RegularExpressions.Regex("\r[\t]+\r");
            regex_tab5             = new System.Text.RegularExpressions.Regex("\r[\t]+");
            regex_lines            = new System.Text.RegularExpressions.Regex(@"\r[ ]+\r");
        }
        #endregion

        /// <summary>
        /// Only sets the flag. Patterns are still built lazily on the next conversion and then kept
        /// until Release.
        /// </summary>
        static public void Prepare()
        {
            is_opened = true;
        }

        /// <summary>
        /// Clears the flag and every pattern built by _open; regex_any_html_tag is left for
        /// RegexStripHTML to drop.
        /// </summary>
        static public void Release ()
        {
            is_opened = false;
            // The fields are built as a set, so a null str_pre means there is nothing to clear.
            if (str_pre == null) { return; }

            str_pre    = null;
            str_end_pre= null;
            str_head   = null;
            str_script = null;
            str_style  = null;
            str_span   = null;
            str_td     = null;
            str_br     = null;
            str_li     = null;
            str_dt     = null;
            str_dd     = null;
            str_hr     = null;
            str_h      = null;
            str_div    = null;
            str_tr     = null;
            str_href   = null;

            regex_pre              = null;
            regex_end_pre          = null;
            regex_repeating_spaces = null;
            regex_comments         = null;
            regex_head             = null;
            regex_script           = null;
            regex_style            = null;
            regex_span             = null;
            regex_end_span         = null;
            regex_td               = null;
            regex_br               = null;
            regex_li               = null;
            regex_dt               = null;
            regex_dd               = null;
            regex_hr               = null;
            regex_h1               = null;
            regex_h2               = null;
            regex_hx               = null;
            regex_div              = null;
            regex_tr               = null;
            regex_para             = null;
            regex_end_para         = null;
            regex_href1            = null;
            regex_href2            = null;
            regex_tab1             = null;
            regex_tab2             = null;
            regex_tab3             = null;
            regex_tab4             = null;
            regex_tab5             = null;
            regex_lines            = null;
        }

        #region private static string Prepare_PRE_Tags (...)
        private static string Prepare_PRE_Tags (string result)
        {
            //### handle <PRE> tags.
            int idx = 0;
            while (true)
            {
                int pos_pre_o = AsciiIndexOf_i(result, str_pre, idx);
                if (pos_pre_o < 0) { break; }

                // The next search starts one character past this opening tag. The tag stays in
                // result, so the prefix up to idx is unchanged by the rewrite below and the loop
                // moves forward.
                idx = pos_pre_o + 1;
                // The closing tag is searched from this opening tag onward; an opening tag with no
                // closing tag is left as it is.
                int pos_pre_c = AsciiIndexOf_i(result, str_end_pre, pos_pre_o);
                if (pos_pre_c > 0)
                {
                    // Skips the five characters of "<pre>" so only the block's content is
                    // rewritten.
                    pos_pre_o += 5;
                    string sub_str = result.Substring(pos_pre_o, pos_pre_c - pos_pre_o);
                    // Line breaks and tabs become tag-like placeholders and spaces become &nbsp;,
                    // so the whitespace collapse leaves the block's layout intact. "\r\n" is
                    // replaced before "\n" so each break yields one placeholder.
                    sub_str = sub_str.Replace("\r\n", "<***n***>");
                    sub_str = sub_str.Replace("\n", "<***n***>");
                    sub_str = sub_str.Replace("\t", "<***t***>");
                    sub_str = sub_str.Replace(" ", "&nbsp;");
                    result  = result.Substring(0, pos_pre_o) + sub_str + result.Substring(pos_pre_c);
                }
            }

            return result;
        }
        #endregion

        #region private static string Resolve_PRE_Tags (...)
        private static string Resolve_PRE_Tags (string result)
        {
            // Placeholders are only inserted where a closing tag was found, so without </pre>
            // there is nothing to restore.
            if (HasAsciiSubstring_i(result, str_end_pre))
            {
                result = result.Replace("<***n***>", "\n");
                result = result.Replace("<***t***>", "\t");
                // Both tags become line breaks, which sets the block apart from the surrounding
                // text.
                result = regex_pre.Replace(result, "\r");
                result = regex_end_pre.Replace(result, "\r");
            }

            return result;
        }
        #endregion

        #region static public string ResolveHtmlSpecChars (string)
        static public string ResolveHtmlSpecChars (string source)
        {
            // This is the same decoder RegexStripHTML applies after stripping tags.
            return Renvaren.Net.HttpDecoder.HtmlDecode(source);
        }
        #endregion

		#region static public string RegexStripHTML (string source)
		/// <summary>
		/// Returns source as plain text with CRLF line breaks. On any exception it returns an
		/// "Exception: " message followed by the partly converted text.
		/// </summary>
		static public string RegexStripHTML (string source)
		{
			if (regex_any_html_tag == null) { regex_any_html_tag = new System.Text.RegularExpressions.Regex("<[^>]+>"); }

			// Text with no tag and nothing that looks like an entity, such as "&amp;", is returned
			// unchanged, and none of the other patterns are built.
			if (!regex_any_html_tag.IsMatch(source) && !System.Text.RegularExpressions.Regex.IsMatch(source, @"&(.{2,6});"))
			{
				// Without Prepare, the pattern built for this check is not kept.
				if (!is_opened) { regex_any_html_tag = null; }
				return source;
			}

            string result = null;
            try
            {
                _open();
                result = Prepare_PRE_Tags(source);

                // Collapses all whitespace the way a browser does. Pre contents are already
                // shielded, and from here on the only line breaks are those made from tags below.
                result = result.Replace('\r', ' ');
                result = result.Replace('\n', ' ');
                result = result.Replace('\t', ' ');
                result = regex_repeating_spaces.Replace(result, " ");
                result = regex_comments.Replace(result, string.Empty);

                // Each check only skips a regex pass when its prefix is absent. A hit such as "<h"
                // inside "<html" merely runs a regex that then finds nothing.
                if (HasAsciiSubstring_i(result, str_head))
                {
                    result = regex_head.Replace(result, string.Empty);
                }
                if (HasAsciiSubstring_i(result, str_script))
                {
                    result = regex_script.Replace(result, string.Empty);
                }
                if (HasAsciiSubstring_i(result, str_style))
                {
                    result = regex_style.Replace(result, string.Empty);
                }

                // Removed case-sensitively, so a mailto link shows just the address inside the
                // brackets added below.
                result = result.Replace("mailto:", "");

                if (HasAsciiSubstring_i(result, str_span))
                {
                    result = regex_span.Replace(result, "");
                    result = regex_end_span.Replace(result, "");
                }
                if (HasAsciiSubstring_i(result, str_td))
                {
                    // Cells become tabs and rows become blank lines, giving a rough column layout
                    // that the tab clean-up near the end tidies.
                    result = regex_td.Replace(result, "\t");
                }
                if (HasAsciiSubstring_i(result, str_br))
                {
                    result = regex_br.Replace(result, "\r");
                }
                if (HasAsciiSubstring_i(result, str_li))
                {
                    result = regex_li.Replace(result, "\r (o) ");
                }
                if (HasAsciiSubstring_i(result, str_dt))
                {
                    result = regex_dt.Replace(result, "\r");
                }
                if (HasAsciiSubstring_i(result, str_dd))
                {
                    result = regex_dd.Replace(result, "\r     ");
                }
                if (HasAsciiSubstring_i(result, str_hr))
                {
                    result = regex_hr.Replace(result, "\r------------------------------------------------\r");
                }
                if (HasAsciiSubstring_i(result, str_h))
                {
                    // h1 and h2 get more stars and spacing than h3 to h9. The second check skips
                    // the h3-h9 pass once no "<h" is left.
                    result = regex_h1.Replace(result, "\r\r***** $1 *****\r\r\r");
                    result = regex_h2.Replace(result, "\r\r**** $1 ****\r\r");
                    if (HasAsciiSubstring_i(result, str_h))
                    {
                        result = regex_hx.Replace(result, "\r\r** $1 **\r\r");
                    }
                }

                if (HasAsciiSubstring_i(result, str_div))
                {
                    result = regex_div.Replace(result, "\r");
                }
                if (HasAsciiSubstring_i(result, str_tr))
                {
                    result = regex_tr.Replace(result, "\r\r");
                }
                // These run without a pre-check, and their patterns leave <pre> and </pre>
                // untouched for Resolve_PRE_Tags.
                result = regex_para.Replace(result, "\r\r");
                result = regex_end_para.Replace(result, "\r");

                if (HasAsciiSubstring_i(result, str_href))
                {
                    // This must run first; otherwise regex_href2 would turn <a href="x">x</a> into
                    // x[x] instead of [x].
                    result = regex_href1.Replace(result, "[$1]");
                    result = regex_href2.Replace(result, "$2[$1]");
                }

                // This must come before the catch-all strip, because placeholders such as
                // <***n***> match the tag pattern and would be deleted.
                result = Resolve_PRE_Tags(result);
                result = regex_any_html_tag.Replace(result, string.Empty);
                result = Renvaren.Net.HttpDecoder.HtmlDecode(result);
                // From here on "\r" is the only line break; it becomes "\r\n" at the end.
                result = result.Replace('\n', '\r');

                if (result.IndexOf('\t') >= 0)
                {
                    result = regex_tab1.Replace(result, "\t\t");
                    result = regex_tab2.Replace(result, "\t\r");
                    result = regex_tab3.Replace(result, "\r\t");
                    result = regex_tab4.Replace(result, "\r\r");
                    result = regex_tab5.Replace(result, "\r\t");

                    // Each pass replaces runs of the current length with four tabs and lengthens
                    // the searched run by one. It stops when a pass changes nothing: seven tabs
                    // become six, then four, and the third pass ends the loop. The bound on
                    // result.Length only caps the number of passes.
                    string tabs = "\t\t\t\t\t";
                    for (int i = 0; i < result.Length; i++)
                    {
                        string prev = result;
                        result = result.Replace(tabs, "\t\t\t\t");
                        if (result == prev) { break; }
                        tabs += '\t';
                    }
                }

                // Repeated because matches cannot overlap: "\r \r \r" becomes "\r\r \r" on the
                // first pass and "\r\r\r" on the second.
                for (int i = 0; i < result.Length; i++)
                {
                    string prev = result;
                    result = regex_lines.Replace(result, "\r\r");
                    if (result == prev) { break; }
                }

                // Caps blank lines at one. Five "\r" become four, then three, then two, and the
                // next pass changes nothing.
                string lines = "\r\r\r";
                for (int i = 0; i < result.Length; i++)
                {
                    string prev = result;
                    result = result.Replace(lines, "\r\r");
                    if (result == prev) { break; }
                }

                // Drops leading blank or whitespace-only lines. The greedy class backtracks to the
                // last "\r" of the leading run, so "\r\r  Text" becomes "  Text" and the first
                // line keeps its indent.
                result = System.Text.RegularExpressions.Regex.Replace(result, @"^[ \t\r]+\r", "");
                result = result.Replace("\r", "\r\n");
                return result.Replace("\0", string.Empty);
            }
            catch (Exception ex)
            {
                // result holds the last intermediate text reached before the failure, or null if
                // Prepare_PRE_Tags had not returned.
                string error = "Exception: " + ex.ExceptionToString() + "\n\n";
                result = (result == null)? error: (error + result);
                return result.Replace("\0", string.Empty);
            }
            finally
            {
                // Runs after both the normal and the exception return, but not after the early
                // return above the try. Without Prepare, all patterns including regex_any_html_tag
                // are dropped, so the next call rebuilds them.
                if (!is_opened)
                {
                    Release();
                    regex_any_html_tag = null;
                }
            }
        }
        #endregion
	}
}

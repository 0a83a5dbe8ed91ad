/*
 * Builds a chat post model from a stored post record and cleans post text into a limited HTML
 * subset. The constructor copies the record's fields and passes the decrypted text through
 * SafeHtml. SafeHtml escapes markup characters but keeps a few bare formatting tags, entity-link
 * spans of a strict form, and open or join tags, which it rewrites into post-link spans. The
 * Create*Link helpers emit those open and join tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Chat
{
	class PostObject
	{
		public PostObject() { }
        public PostObject(DynamicEntity post)
        {
			Id = post.Id;
			var userRef = (IReference)post["renvaren_chatuserid"];
			// Guid.Empty marks a post with no chat user reference; absent dates below keep
			// default(DateTime).
			UserId = userRef != null ? userRef.Id : Guid.Empty;
			Text = SafeHtml(ChatService.DecryptPostText(post));
            Regarding = (IReference)post["renvaren_chattopicid"];
			var createdOn = post["renvaren_createdon"];
			if (createdOn != null)
				CreatedOn = (DateTime)createdOn;
			var modifiedOn = post["renvaren_modifiedon"];
			if (modifiedOn != null)
				ModifiedOn = (DateTime)modifiedOn;
			IsPending = !post.IsOnline;
        }

        public void SetNotes(IEnumerable<PostAttachment> notes)
        {
	        Attachments = notes.ToList();
        }
        public void SetComments(IEnumerable<PostComment> comments)
        {
	        Comments = comments.ToList();
        }

		[JsonProperty]
		public Guid Id { get; set; }
		[JsonProperty]
		public Guid UserId { get; set; }
		[JsonProperty]
		public string Text { get; set; }
		[JsonProperty]
		public IReference Regarding { get; set; }
		[JsonProperty]
		public DateTime CreatedOn { get; set; }
		[JsonProperty]
		public DateTime ModifiedOn { get; set; }
		[JsonProperty]
		public bool IsPending { get; set; }
		[JsonProperty]
		public List<PostComment> Comments { get; set; }
        [JsonProperty]
        public List<PostAttachment> Attachments { get; set; }

		///<summary> Sanitize string - remove unsafe tags etc. </summary>
		public static string SafeHtml(string input)
		{
			// Null returns null before any URL conversion.
			if (input == null) return null;
		    int n = input.Length;
		    // Twice the input length is reserved because escaping makes the text longer, for
		    // example '&' becomes the five characters "&amp;".
		    var sb = new StringBuilder(2 * n);
		    int i = 0;
		    while (i < n)
		    {
		        // Finds the next of the five markup characters; the text before it is copied
		        // unchanged.
		        int k = input.IndexOfAny(XmlMap, i);
		        if (k < 0)
		        {
		            sb.Append(input.Substring(i)); // the rest of the string (safe)
		            break;
		        }
		        // k == index of char to be replaced
		        sb.Append(input.Substring(i, k - i)); // safe part of the string
		        i = k;
		        char c = input[k];
		        if (c == '<')
		        {
		            // A '<' with no later '>' is not treated as a tag and is escaped below as
		            // "&lt;".
		            int p = input.IndexOf('>', k + 1);
		            // IndexOf gives -1 when no '>' follows, and any hit is at least k+1, so p > 0
		            // means a '>' was found.
		            if (p > 0)
		            {
		                // Lowercased for comparison, and a matched safe tag is emitted in this
		                // form, e.g. "<B>" becomes "<b>".
		                string tag = input.Substring(k, p - k + 1).ToLowerInvariant();
		                foreach (var t in SafeTags)
		                {
		                    // Only bare tags match, so "<b class=x>" is not a safe tag.
		                    if (tag == '<' + t + '>' || tag == '<' + t + "/>" || tag == "</" + t + '>')
		                    {
		                        sb.Append(tag);
		                        i = p + 1;
                                break;
		                    }
		                }
		                // i passes p only when a safe tag matched; otherwise i still equals k.
		                if (i > p) continue; // continue the main loop (safe tag was identified)
		                
                        // special tags (safe)
		                if (tag.StartsWith(EntityLinkNode, StringComparison.OrdinalIgnoreCase) &&
		                    EntityLinkArgs.IsMatch(input.Substring(i + EntityLinkNode.Length, p - i + 1 - EntityLinkNode.Length)))
		                {
			                // The check above requires the text after the fixed onclick prefix to
			                // be quoted arguments ending in )">, e.g. 'account','7')">; the
			                // original-case text is copied.
			                sb.Append(input.Substring(i, p - i + 1));
			                i = p + 1;
                            continue;
		                }
		                // tag.Substring(1, 4) is "open" or "join", and the attributes are the text
		                // after "<open " up to '>'. Example: <open user="42"> becomes <span
		                // class="post-link" onclick="openuser('42')">.
		                if (tag.StartsWith("<open ", StringComparison.OrdinalIgnoreCase) || tag.StartsWith("<join ", StringComparison.OrdinalIgnoreCase))
		                {
			                // convert obsolete tags to  <span class="post-link" javascript-function></span>
			                sb.Append(ReplaceTag(tag.Substring(1, 4), input.Substring(k + 6, p - k - 6)));
			                i = p + 1;
                            continue;
		                }
		                // Closing open and join tags become </span> even if their opening tag was
		                // dropped.
		                if (tag.Equals("</open>", StringComparison.OrdinalIgnoreCase) || tag.Equals("</join>", StringComparison.OrdinalIgnoreCase))
		                {
			                // end tag
			                sb.Append("</span>");
			                i = p + 1;
                            continue;
		                }
		            }
		        }
		        // Reached for every markup character not taken as a tag, including a '<' whose tag
		        // was rejected; the rest of that tag is scanned later, so its '>' is escaped too.
		        // c always comes from XmlMap, so j is never negative.
		        int j = new string(XmlMap).IndexOf(c);
		        if (j >= 0)
		        {
		            sb.Append(XmlMapEncoded[j]);
		            i = i + 1;
		        }
		    }
		    // URL conversion runs on the already escaped text.
		    string output = sb.ToString();
            // convert URLs to links
            output = Communication.ConvertUrlsToLinks(output);
		    return output;
		}

		private static string[] SafeTags = new[] {"b", "i", "strong", "br", "span", "div", "p" };
		private static string EntityLinkNode = "<span class=\"post-link\" onclick=\"openentity(";
		/// <summary>
		/// Parallel to XmlMapEncoded: a character's index selects its replacement.
		/// </summary>
		private static char[] XmlMap = new[] { '&', '<', '>', '"', '\'' };
		private static string[] XmlMapEncoded = new[] { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
		/// <summary>
		/// Matches comma-separated single-quoted arguments of word characters, hyphens or braces,
		/// followed by )"&gt; and the end of the text.
		/// </summary>
		private static readonly Regex EntityLinkArgs = new Regex(@"^'[\w\-{}]*'(?:,'[\w\-{}]*')*\)"">$");
		private static readonly Regex LinkKey = new Regex(@"^\w+$");
		private static readonly Regex LinkValue = new Regex(@"^[\w\-{},']*$");

		/// <summary>
		/// Builds the span from one key="value" attribute. The key must be word characters. The
		/// value loses its outer quotes and inner single quotes, and each comma becomes ',' so the
		/// value turns into quoted arguments. Example: entity="'account','7'" gives account','7 and
		/// openentity('account','7').
		/// </summary>
		private static string ReplaceTag(string tag, string attributes)
		{
			var parts = attributes.Trim().Split('=');
			if (parts.Length == 2)
			{
				string key = parts[0];
				string value = parts[1].Trim('"','\'').Replace("'", "").Replace(",", "','");
				if (LinkKey.IsMatch(key) && LinkValue.IsMatch(value))
					return "<span class=\"post-link\" onclick=\"" + tag + key + "('" + value + "')\">";
			}
			// Other input, such as an extra '=' or a value with spaces, gives an empty string, so
			// the opening tag is dropped.
			return string.Empty;
		}

		public static string CreateInviteLink(IReference channel)
		{
			return string.Format("<join channel=\"{0}\">{1}</join>", channel.Id, channel.PrimaryName);
		}

		public static string CreateUserLink(IReference user)
		{
			return string.Format("<open user=\"{0}\">{1}</open>", user.Id, user.PrimaryName);
		}

		public static string CreateChannelLink(IReference channel)
		{
			return string.Format("<open channel=\"{0}\">{1}</open>", channel.Id, channel.PrimaryName);
		}

		public static string CreateEntityLink(IReference entity)
		{
			// ReplaceTag turns this into an openentity span that EntityLinkNode and EntityLinkArgs
			// accept when the name and id are word characters and hyphens.
			return string.Format("<open entity=\"'{0}','{1}'\">{2}</open>", entity.EntityName, entity.Id, entity.PrimaryName);
		}
	}
}

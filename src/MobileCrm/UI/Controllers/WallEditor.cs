/*
 * Writes either a new post about a record or a comment on an existing post, using an HTML editor
 * page hosted in a document view. The constructor used sets the mode: an empty post id means a
 * post about the given record, and any other id means a comment on that post. Initialize wires two
 * commands to the JavaScript bridge. Post reads the editor text and saves it. At lets the user
 * pick a record and inserts a reference to it in the text. Saves are queued as SaveRequests with a
 * wait window. On success the form closes and the saved entity goes to the caller's callback.
 */
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace MobileCrm.UI.Controllers
{
    public class WallEditor : FormController
    {
        /// <summary>
        /// Set only by Initialize, so neither command works before the view is created.
        /// </summary>
        IDocumentView m_view;
        IJavascriptBridge m_bridge;
        /// <summary>
        /// Guid.Empty selects post mode; any other value is the post that receives the comment.
        /// </summary>
        Guid m_postID;
        IReference m_regardingObject;

        /// <summary>
        /// Receives the saved post or comment after a successful save; it may be null.
        /// </summary>
        Action<DynamicEntity> m_submitCallback;

        /// <summary>
        /// Split on commas in OnAddReference and compared to logical names by exact match.
        /// </summary>
        const string LookupExcludedEntities = "pricelevel,transactioncurrency";

        public WallEditor(IReference regardingObject, Action<DynamicEntity> onPostSubmitted)
        {
            this.m_postID = Guid.Empty;
            this.m_regardingObject = regardingObject;
            this.m_submitCallback = onPostSubmitted;
            m_form.Caption = Localization.Get("post");
        }

        public WallEditor(Guid postId, Action<DynamicEntity> onCommentSubmitted)
        {
            this.m_postID = postId;
            this.m_regardingObject = null;
            m_submitCallback = onCommentSubmitted;
            m_form.Caption = Localization.Get("postcomment");
        }

        protected override void Initialize()
        {
            // The command names "Post" and "At" are passed as given, while the captions use
            // localized strings.
            m_form.PrimaryCommand = Command.Create<IForm>(m_form, "Post", OnSubmit);
            m_form.SecondaryCommand = Command.Create<IForm>(m_form, "At", OnAddReference);
            m_view = m_form.AddView<IDocumentView>("EditPost", "Edit Post");
            m_bridge = m_view.CreateJavascriptBridge();
            var url = m_bridge.MakeContentUrl("www/ActivityFeeds/editor.htm");
            m_view.Load(url, "text/html", (Stream)null);
        }

        void OnSubmit(IForm form)
        {
            if (m_bridge != null)
            {
                // The editor text comes back asynchronously, so the submit happens inside the
                // script callback and not when the command is pressed.
                m_bridge.InvokeScript("getText()", (obj) =>
                {
                    string text = obj.ToString();

                    if (Guid.Empty == m_postID)
                    {
                        submitPost(text);
                    }
                    else
                    {
                        submitComment(m_postID, text);
                    }
                });
            }
        }

        void OnAddReference(IForm form)
        {
            // Saves the editor's current selection before the dialog opens, so that addReference
            // can later insert the chosen reference at that point.
            m_bridge.InvokeScript("rememberSelRange()", null);

            var excluded = LookupExcludedEntities.Split(',');

            var entities = new List<string>();

            // Offers only enabled, readable entities that are not managed, excluded, or prefixed
            // "renvaren_" or "post".
            foreach (var meta in Metadata.Entities.Values)
            {
                if (meta.IsEnabled && meta.CanRead())
                {
                    var logicalName = meta.Name;
                    // Prefix checks are ordinal and case-sensitive, so "postcomment" and
                    // "postfollow" are dropped by the "post" prefix, while "Post" with a capital
                    // letter would pass.
                    if ((meta.Attributes & MetaEntityAttributes.IsManaged) == 0 && !excluded.Contains(logicalName) && !logicalName.StartsWith("renvaren_", StringComparison.Ordinal) && !logicalName.StartsWith("post", StringComparison.Ordinal))
                    {
                        entities.Add(logicalName);
                    }
                }
            }

            LookupForm.SelectEntityDialog(null, (IReference reference) =>
            {
                if (reference != null)
                {
                    //  When find reference, add this to current cursor position  
                    string value = string.Format("addReference({0},'{1}','{2}')", reference.Meta.ObjectTypeCode.ToString(System.Globalization.CultureInfo.InvariantCulture), reference.Id, reference.PrimaryName.Replace("\\", "\\\\").Replace("'", "\\'"));
                    // The name goes inside a single-quoted script literal. Backslashes are escaped
                    // first so that the backslashes added before quotes are not doubled: O'Hara
                    // becomes O\'Hara. The type code is formatted with the invariant culture so it
                    // stays a plain integer.
                    m_bridge.InvokeScript(value, null);

                }
            }, true, entities.ToArray());
        }

        void submitPost(string text)
        {
            DynamicEntity post = new DynamicEntity("post");
            post.InitializeNewEntity();
            post["regardingobjectownerid"] = Guid.Empty;
            post["text"] = text;
            // Links the post to the record passed to the first constructor; in comment mode this
            // field is null, but only post mode reaches here.
            post["regardingobjectid"] = m_regardingObject;
            post["source"] = 2;
            post["type"] = 1;

            // SubmitPostCompleted runs when the queued request finishes and receives that same
            // SaveRequest.
            OnlineRepository.AddRequest(new SaveRequest
            {
                Callback = SubmitPostCompleted,
                Entity = post,
                WaitWindow = m_form.ShowLocalizedWait("Msg.Submitting")
            });
        }

        void submitComment(Guid postId, string text)
        {
            DynamicEntity comment = new DynamicEntity("postcomment");
            comment.InitializeNewEntity();
            // The comment refers to its parent post only by id and logical name, with an empty
            // display name.
            comment["postid"] = new Reference(postId, "post", "");
            comment["text"] = text;
            OnlineRepository.AddRequest(new SaveRequest
            {
                Callback = SubmitCommentCompleted,
                Entity = comment,
                WaitWindow = m_form.ShowLocalizedWait("Msg.Submitting")
            });
        }

        /// <summary>
        /// On failure the error is shown and the form stays open with its text. On success the form
        /// closes first, and then the saved entity is passed to the callback.
        /// </summary>
        void SubmitPostCompleted(object o)
        {
            var req = (SaveRequest)o;
            if (req.Exception != null)
                m_form.SayError(req.Exception);
            else
            {
                CloseForm();
                if(m_submitCallback != null)
                {
                    m_submitCallback((DynamicEntity)req.Entity);
                }
            }
        }
        /// <summary>
        /// Same handling as SubmitPostCompleted, applied to a saved postcomment.
        /// </summary>
        void SubmitCommentCompleted(object o)
        {
            var req = (SaveRequest)o;
            if (req.Exception != null)
                m_form.SayError(req.Exception);
            else
            {
                CloseForm();
                if (m_submitCallback != null)
                {
                    m_submitCallback((DynamicEntity)req.Entity);
                }
            }
        }
    }
}

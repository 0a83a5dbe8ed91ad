/*
 * Shows an activity feed info page in an HTML document view and fills it once two separate events
 * have both happened. One is the page's DocumentLoaded event, which sets a flag. The other is the
 * loader's InfoLoaded event. Each event calls RefreshWallInfo, which does nothing until the page
 * flag is set and the loader reports LoadFinished, so whichever event comes last triggers the
 * fill. The page's Follow and Unfollow calls are passed straight to the loader.
 */
using System;
using Renvaren.UI;
using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace MobileCrm.UI.Controllers
{
    public class WallInfo : FormController
    {
        IDocumentView m_view;
        IJavascriptBridge m_bridge;

        IReference m_regardingObject;
        WallInfoLoader m_infoLoader;
        bool m_documentLoaded;
        string m_userImage;

        public WallInfo(WallInfoLoader infoLoader, string userImage)
        {
            this.m_regardingObject = infoLoader.RegardingObject;
            this.m_infoLoader = infoLoader;
            // Subscribed in the constructor, before the page exists, so info that loads early
            // waits until DocumentLoaded.
            this.m_infoLoader.InfoLoaded += OnInfoLoaded;
            this.m_userImage = userImage;
            m_form.Caption = Localization.Get("Cmd.Info");
        }

        protected override void Dispose(bool disposing)
        {
            // Detaching the handler stops the loader from calling a disposed controller; nulling
            // the field keeps a second Dispose from detaching again.
            if (disposing && this.m_infoLoader != null)  
            {
                m_infoLoader.InfoLoaded -= OnInfoLoaded;
                m_infoLoader = null;
            }
            base.Dispose(disposing);
        }

        protected override void Initialize()
        {
            m_view = m_form.AddView<IDocumentView>("WallInfo", "Wall Info");
            m_bridge = m_view.CreateJavascriptBridge();
            var url = m_bridge.MakeContentUrl("www/ActivityFeeds/index.htm");
            m_view.Load(url, "text/html", (Stream)null);
            m_bridge.DocumentLoaded += (o, e) =>
            {
                m_documentLoaded = true;
                RefreshWallInfo();
            };
            // Page callbacks go straight to the loader, which handles following without this
            // controller.
            m_bridge.RegisterCallback("Follow", this.m_infoLoader.OnFollow);
            m_bridge.RegisterCallback("Unfollow", this.m_infoLoader.OnUnfollow);
        }

        void OnInfoLoaded(object sender, EventArgs args)
        {
            RefreshWallInfo();
        }

        void RefreshWallInfo()
        {
            if (m_documentLoaded && this.m_infoLoader.LoadFinished)
            {
                string entityList = Json.Stringify(WallController.GetEntityList());
                // The calls are joined with + so they run in order as one script expression: page
                // setup with language, user image and entity list, then initWallInfo with the
                // loader's parameters, then status cleared and main content hidden.
                var script = "initialize('" + Localization.LangId + "','" + m_userImage + "', 'userimage'," + entityList + ")+initWallInfo(" + Json.Stringify(this.m_infoLoader.Params) + ",true)+setStatus('')+$('.mainContent').hide()";
                m_bridge.InvokeScript(script, null);
            }

        }
    }
}

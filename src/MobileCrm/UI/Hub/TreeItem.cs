/*
 * Entity record that also serves as an expandable hub tree node and exposes ready-made display
 * text and icon names. The static helpers MakePrettyDateLabel, GetActivityParties and
 * MakeSecondaryStatusIcon work on any DynamicEntity and are shared with HorizontalItem. Activity
 * party lists are turned into text such as "Alice → Bob & Carol". The configured system user is
 * shown as "Me", or left out when it is the only party on a side. The expand state raises the
 * notifications that refresh the row's open/close arrow.
 */
namespace MobileCrm.UI.Hub
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using System.Text;
  using MobileCrm.Data;
  using Renvaren.Data;

  public class TreeItem: DynamicEntity, ITreeNode, INotifyPropertyChanged
  {
      private bool m_isExpanded;

      public TreeItem()
          :base((string)null)
      {
      }

      public int LoadingIndicator { get; set; }
      public StaticTreeItem LastChild { get; set; }
      public bool AreChildrenLoaded { get; set; }
      public TreeItem Parent { get; set; }


      #region Texts
      
      public string DateLabel
      {
          get
          {
              var s = this.TryGetValue<DateTime?>("scheduledend");
              if (s != null)
                  return MakePrettyDateLabel((DateTime)s);
              return string.Empty;
          }
      }

      /// <summary>
      /// Same day gives the time only. Within 7 days either way gives weekday and time, for example
      /// "Mon 14:30". Anything else gives the short date. The 7-day test measures full timestamps,
      /// not calendar days.
      /// </summary>
      public static string MakePrettyDateLabel(DateTime dt)
      {
          DateTime today = DateTime.Now;

          if (dt.Date == today.Date)
              return dt.ToShortTimeString();

          double diff = (today - dt).TotalDays;

          if (diff > -7 && diff < 7)
              return string.Format("{0:ddd} {0:t}", dt);

          return dt.ToShortDateString();
      }

      public string MailContacts
      {
          get
          {
              return GetActivityParties(this, "from", "to");
          }
      }

    /// <summary>
    /// Example: from = [Alice], to = [Bob, Carol] gives "Alice → Bob &amp; Carol". If to adds
    /// nothing, the trailing arrow is cut off, so from = [Alice] alone gives "Alice".
    /// </summary>
    public static string GetActivityParties(DynamicEntity entity, string from, string to)
    {
        StringBuilder party = new StringBuilder();
        const string arrow = " → ";
        if (AddParty(entity, party, from))
            party.Append(arrow);
        if (!AddParty(entity, party, to))
        {
            // The arrow is only present if from added text, which is exactly when party is
            // non-empty.
            if (party.Length > 0)
                party.Length -= arrow.Length;
        }

        return party.ToString();
    }

    private static bool AddParty(DynamicEntity entity, StringBuilder sb, string partyName)
    {
        IList<IReference> parties = entity.TryGetValue<IList<IReference>>(partyName);
        if (parties != null && parties.Count > 0)
        {
            Guid systemUserId =  Configuration.Instance.Settings.SystemUserId;
            // A side whose only party is the configured system user is left out entirely; inside a
            // longer list that user appears as "Me".
            if (parties.Count == 1 && parties[0].Id == systemUserId)
                return false;
            bool first = true;
            foreach (IReference ap in parties)
            {
                if (!first)
                    sb.Append(" & ");
                string name = ap.PrimaryName;
                // Activity parties show their email name instead of the primary name, and the
                // system-user check below overrides both.
                ActivityParty ac = ap as ActivityParty;
                if (ac != null)
                    name = ac.EmailName;
                if (ap.Id == systemUserId)
                    name = "Me";
                sb.Append(name);
                first = false;
            }
            return true;
        }
        return false;
    }


    /// <summary>
    /// Trimmed subject and description joined by a newline; either part may be missing, and then no
    /// newline is added.
    /// </summary>
    public string MailText
    {
        get
        {
            string header = PrimaryName;
            if (!string.IsNullOrEmpty(header))
                header = header.Trim();
            string text = this.TryGetValue<string>("description");
            if (!string.IsNullOrEmpty(text))
            {
                if (!string.IsNullOrEmpty(header))
                    header += '\n';
                header += text;
            }
            return header;
        }
    }



      #endregion Texts
      #region Icons

      public ITreeNode Sibling { get; set; }
      public ITreeNode Child { get; set; }

      public bool IsExpanded
      {
          get { return m_isExpanded; }
          set
          {
              if (m_isExpanded != value)
              {
                  m_isExpanded = value;
                  // The three notifications refresh the state, the row text and the expand arrow
                  // together.
                  OnPropertyChanged("IsExpanded");
                  OnPropertyChanged("Text");
                  OnPropertyChanged("TreeIcon");
              }
          }
      }

      public string TreeIcon
      {
          get
          {
              // An expanded row shows the close icon; a collapsed row shows the open icon.
              return m_isExpanded ? "Now.RowClose.png" : "Now.RowOpen.png";
          }
      }

      public string Icon
      {
          get
          {
              string icon = EntityName;
              // directioncode false appends "in", true appends "out", and null leaves the plain
              // name. Example: an email with true gives "Now.emailout.png".
              bool? dir = this.TryGetValue<bool?>("directioncode");
              if (dir == false)
                  icon += "in";
              else if (dir == true)
                  icon += "out";
              return "Now." + icon + ".png";
          }
      }


      /// <summary>
      /// Only email and phonecall records get direction icons from their status value. Example:
      /// email status 4 gives "Now2.emailin.png", and status 3, 6 or 7 gives "Now2.emailout.png".
      /// Any other status or entity falls through to "Now2.&lt;entity&gt;.png".
      /// </summary>
      public static string MakeSecondaryStatusIcon(DynamicEntity e)
      {
          if (e.EntityName == "email")
          {
              switch (e.StatusValue)
              {
                  case 4:
                      return "Now2.emailin.png";
                  case 3:
                  case 6:
                  case 7:
                      return "Now2.emailout.png";
                  default:
                      break;
              }
          }
          else if (e.EntityName == "phonecall")
          {
              switch (e.StatusValue)
              {
                  case 4:
                      return "Now2.phonecallin.png";
                  case 2:
                      return "Now2.phonecallout.png";
              }
          }
          return string.Format("Now2.{0}.png", e.EntityName);
      }

      #endregion Icons
  }
}

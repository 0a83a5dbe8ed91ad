/*
 * Records the timings, counters and result of one sync run and renders them as one tab-separated
 * line. Serialize first cleans Error and Details, then writes the fields in a fixed column order
 * with Details last.
 */
using System;
using System.Linq;
using System.Text;

public class SyncStatus
{
    public SyncStatus() { }
    public bool IsRequestedByUser { get; set; }

    public int StartTicks;
    public int IsBackground;
    public int TotalSyncTime;
    public int ConnectTime;
    public int PrepareTime;
    public int SyncEntitiesTime;
    public int UploadTime;
    public int SyncAttachmentsTime;
    public int CntSent;
    public int CntReceived;
    public int Result;
    public string Error;
    public string General = string.Empty;
    public string Details = string.Empty;

    /// <summary>
    /// The first column is StartTicks minus sessionStartTicks, so StartTicks 5000 in a session
    /// started at 3000 gives 2000.
    /// </summary>
    public string Serialize(int sessionStartTicks)
    {
        // The cleaning overwrites the fields themselves, so the original text is lost after the
        // first call.
        if (!string.IsNullOrEmpty(Error))
            Error = Error.Replace('\t', ' ');

        if (!string.IsNullOrEmpty(Details))
            Details = Details.Replace('{', '[').Replace('}', ']');

        StringBuilder line = new StringBuilder(Details.Length + 1000);
        // start time, relative to whole session
        line.Append(StartTicks - sessionStartTicks).Append('\t');
        line.Append(General).Append('\t');
        line.Append(IsBackground).Append('\t');
        line.Append(TotalSyncTime).Append('\t');
        line.Append(ConnectTime).Append('\t');
        line.Append(PrepareTime).Append('\t');
        line.Append(SyncEntitiesTime).Append('\t');
        line.Append(UploadTime).Append('\t');
        line.Append(SyncAttachmentsTime).Append('\t');
        line.Append(CntSent).Append('\t');
        line.Append(CntReceived).Append('\t');
        line.Append(Result).Append('\t');
        line.Append(Error).Append('\t');

        // Details closes the line inside braces, which is why braces within it become brackets.
        line.Append('{').Append(Details).Append('}');

        return line.ToString();
    }
}

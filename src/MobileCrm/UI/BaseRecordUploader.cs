/*
 * ReadLogContent takes a StringBuilder and leaves it unchanged, since its body is empty.
 */
using System.Text;

using Renvaren.Common;


namespace MobileCrm.UI {
  public class BaseRecordUploader {
    public static void ReadLogContent(StringBuilder sb) { }
  }
}

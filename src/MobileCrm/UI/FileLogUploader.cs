/*
 * Two uploader classes each expose a static Shutdown taking a configuration whose body does
 * nothing.
 */
using Renvaren.Common;


namespace MobileCrm.UI {
  class RealtimeRecordUploader {
    public static void Shutdown(Configuration config) { }
  }

  class DirectRecordUploader {
    public static void Shutdown(Configuration config) { }
  }
}

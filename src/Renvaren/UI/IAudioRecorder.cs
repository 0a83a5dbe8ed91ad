/*
 * Audio recording; StartRecording reports back through its callback, and the recording is read as
 * Base64 or a file path.
 */
using System;
using System.Security;

namespace Renvaren.UI
{
    public interface IAudioRecorder : IDisposable
    {
        void StartRecording(Action<bool, SecurityException> callback);
        void StopRecording();
        string GetRecordBase64();
        string GetRecordFilePath();
    }
}

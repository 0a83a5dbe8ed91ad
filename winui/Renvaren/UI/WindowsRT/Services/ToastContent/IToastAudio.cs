namespace Renvaren.UI.WindowsRT.Services.ToastContent
{
	/// <summary>
	/// The sound of a toast and whether it loops.
	/// </summary>
	public interface IToastAudio
	{
		ToastAudioContent Content { get; set; }

		bool Loop { get; set; }
	}
}

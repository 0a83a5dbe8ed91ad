/*
 * Holds a toast's audio choice and loop flag. The Content setter throws
 * ArgumentOutOfRangeException for any value not defined in ToastAudioContent, such as an arbitrary
 * integer cast to the enum.
 */
using System;
using Renvaren.UI.WindowsRT.Services.ToastContent;

namespace Renvaren.UI.WindowsRT.Services;

internal sealed class ToastAudio : IToastAudio
{
	private ToastAudioContent m_Content;

	private bool m_Loop;

	public ToastAudioContent Content
	{
		get
		{
			return m_Content;
		}
		set
		{
			if (!Enum.IsDefined(typeof(ToastAudioContent), value))
			{
				throw new ArgumentOutOfRangeException("value");
			}
			m_Content = value;
		}
	}

	public bool Loop
	{
		get
		{
			return m_Loop;
		}
		set
		{
			m_Loop = value;
		}
	}
}

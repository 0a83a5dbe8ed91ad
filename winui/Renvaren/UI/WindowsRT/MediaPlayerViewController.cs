using System;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Core;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Plays an audio or video file with the system transport controls; Path selects the file.
	/// </summary>
	public class MediaPlayerViewController : UserControl
	{
		readonly MediaPlayerElement m_player = new MediaPlayerElement { AreTransportControlsEnabled = true, AutoPlay = false };
		string m_path;

		public MediaPlayerViewController()
		{
			Content = m_player;
		}

		public string Path
		{
			get { return m_path; }
			set
			{
				m_path = value;
				m_player.Source = string.IsNullOrEmpty(value) ? null : MediaSource.CreateFromUri(new Uri(value));
			}
		}

		/// <summary>Stops playback; with releaseSource the file is let go as well.</summary>
		public void Clear(bool releaseSource)
		{
			m_player.MediaPlayer?.Pause();
			if (releaseSource)
			{
				(m_player.Source as IDisposable)?.Dispose();
				m_player.Source = null;
				m_path = null;
			}
		}
	}
}

/*
 * Answers connectivity questions from the system ConnectivityManager, either as a yes/no property
 * or as a network type passed to a callback.
 */
using System;
using Android.Content;
using Android.Net;

namespace Renvaren.UI.MonoDroid
{
	public class NetworkInfo : INetworkInfo
	{
		private ConnectivityManager _connectivityManager;

		public NetworkInfo(Context context)
		{
			_connectivityManager = context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
		}

		public bool IsConnected
		{
			get
			{
				if (_connectivityManager != null)
				{
					try
					{
						Android.Net.NetworkInfo networkInfo = _connectivityManager.ActiveNetworkInfo;
						if (networkInfo == null || !networkInfo.IsConnected)
						{
							return false;
						}
						return true;
					}
					catch
					{
					}
				}

				// Reached when the manager is missing or the query threw: the property then
				// reports connected rather than offline.
				return true;
			}
		}

		public IDisposable CheckConnection(string url, Action<NetworkType> callback)
		{
			NetworkType type = NetworkType.None;

			if (_connectivityManager != null)
			{
				try
				{
					Android.Net.NetworkInfo info = _connectivityManager.ActiveNetworkInfo;
					if (info != null && info.IsConnected)
					{
						// Mobile maps to Modem and every other connected type to Ethernet; no
						// active or connected network, or an exception, leaves None.
						type = (info.Type == ConnectivityType.Mobile) ? NetworkType.Modem : NetworkType.Ethernet;
					}
				}
				catch
				{
				}
			}

			// The callback runs synchronously before this method returns, and the return value is
			// null rather than a handle.
			callback(type);
			return null;
		}
	}
}

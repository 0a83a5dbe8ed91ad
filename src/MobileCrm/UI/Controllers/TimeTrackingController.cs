/*
 * Drives a check-in and check-out command on an entity form, writing start and stop times,
 * optional status values, a duration in minutes and an optional location to the form's entity.
 * Settings come from the configData string or from entity metadata through TimeTrackingConfig; an
 * invalid configuration is reported once in the constructor and then makes CanExecuteCommand
 * return false. CheckInState derives the phase from the start and stop fields, CanExecuteCommand
 * relabels the command and decides availability, and ExecuteCommand writes the values for that
 * phase. A pending location request is held in _runningOperation and disposed by Dispose or by its
 * own callback.
 */
using System;
using System.Linq;
using MobileCrm.Data;
using Renvaren.UI;

namespace MobileCrm.UI.Controllers
{
	public class TimeTrackingController : IDisposable
	{
		/// <summary>
		/// Also prefixes the text shown for configuration errors.
		/// </summary>
		public const string CmdTimeTracking = "CheckIn";

		private readonly BaseEntityForm _entityForm;
		private readonly TimeTrackingConfig _config;
		private IDisposable _runningOperation;

		public TimeTrackingController(BaseEntityForm entityForm, string configData = null)
		{
			if (entityForm == null)
				throw new ArgumentNullException(nameof(entityForm));

			_entityForm = entityForm;
			if (!string.IsNullOrEmpty(configData))
				_config = new TimeTrackingConfig(configData);
			else
				_config = new TimeTrackingConfig(Metadata.TryGetEntity(entityForm.EntityName));

			if (_config.IsValid)
				DisableDetailItems(_config.StartTime, _config.StopTime);
			else
			{
				_entityForm.Form.SayText(CmdTimeTracking + "\n" + _config.ValidationErrors);
				if (_config.Exception != null)
				{
					_config.Exception.Log(false);
					_entityForm.Form.SayError(_config.Exception);
				}
			}
		}

		public void Dispose()
		{
			if (_runningOperation != null)
			{
				_runningOperation.Dispose();
				_runningOperation = null;
			}
		}

		/// <summary>
		/// Writes stopTime minus startTime in minutes, only when a duration property is configured:
		/// 9:00 to 10:30 stores 90.
		/// </summary>
		private void SetDuration(string start, string stop)
		{
			var e = _entityForm.EntityInstance;
			var (startTime, stopTime) = (e.TryGetValue<DateTime>(start), e.TryGetValue<DateTime>(stop));
			if (_config.IsDurationConfigured)
			{
				TimeSpan duration = stopTime.Subtract(startTime);
				e.TrySetValue(_config.Duration, duration.TotalMinutes);
			}
		}

		private void DisableDetailItems(params string[] items)
		{
			// Only the first DetailViewController is used; with none, nothing is disabled.
			var detailController = _entityForm.Controllers.OfType<DetailViewController>().FirstOrDefault();
			detailController?.DetailViews.ForAll(di => {
					di.IsEnabled = false;
				}, items);
		}

		private void TrySetLocation(DynamicEntity entity, string latitude, string longitude)
		{
			var settings = Configuration.Instance.Settings;
			// A wait message shows while the position is read; on error a localized message is
			// shown and the properties keep their old values.
			_runningOperation = Platform.GetLocationAsync(
				() => _entityForm.Form.ShowLocalizedWait("Msg.RetrievingLocation"),
				(task, lat, lon, err) => {
					if (!string.IsNullOrEmpty(err))
						_entityForm.Form.SayLocalizedText("LocationRetrieveFailed");
					else
					{
						entity.TrySetValue(latitude, lat);
						entity.TrySetValue(longitude, lon);
					}
					if (_runningOperation != null)
					{
						_runningOperation.Dispose();
						_runningOperation = null;
					}
				},
				settings.GPSAccuracy, settings.GPSMaxAge);
		}

		private void SetStatusAndTime(string statusField, string statusValue, string timeField)
		{
			var e = _entityForm.EntityInstance;
			e.TrySetValue(statusField, statusValue);
			e.TrySetValue(timeField, DateTime.Now);
		}

		private void SetCheckOutValues()
		{
			_entityForm.EntityInstance.TrySetValue(_config.StopTime, DateTime.Now);
			SetDuration(_config.StartTime, _config.StopTime);
		}

		private static void SetCommandLabel(FormCommand command, int checkState)
		{
			if (checkState == 1)
				command.Label = Localization.Get("Cmd.CheckOut");
			else
				command.Label = Localization.Get("Cmd.CheckIn");
		}

		/// <summary>
		/// 0 when both times are null, 1 when only the start is set, 2 when both are set or either
		/// property cannot be read.
		/// </summary>
		private int CheckInState
		{
			get
			{
				var instance = _entityForm.EntityInstance;
				if (instance.TryGetValue(_config.StartTime, out object startTime) &&
				    instance.TryGetValue(_config.StopTime, out object stopTime))
				{
					if (startTime == null && stopTime == null)
						return 0;
					if (startTime != null && stopTime == null)
						return 1;
				}
				return 2;
			}
		}

		private bool IsStatusHandlingEnabled(bool isStatusConfigured, string[] configuredStatusValues)
		{
			// True when statuses are configured and the current one matches, or when none are
			// configured and it does not match.
			return (isStatusConfigured && CheckStatusConfigMatch(configuredStatusValues))
				|| (!isStatusConfigured && !CheckStatusConfigMatch(configuredStatusValues));
		}

		private bool CheckStatusConfigMatch(string[] configValues)
		{
			// A null status compares as "", and a missing list or unreadable status counts as no
			// match.
			if (configValues != null && _config.AreTrackingStatusesSet &&
			    _entityForm.EntityInstance.TryGetValue(_config.Status, out object statusValue))
			{
				statusValue = statusValue?.ToString() ?? "";
				return configValues.Contains(statusValue);
			}
			return false;
		}

		public void ExecuteCommand(FormCommand command)
		{
			if (!CanExecuteCommand(command))
				return;

			var entity = _entityForm.EntityInstance;
			var metaProp = entity.Meta[_config.Status];

			// With several configured statuses a message box asks the user and the rest of the
			// step runs in its callback, hence the early return; without statuses only the time is
			// set, and state 2 does nothing.
			switch (CheckInState)
			{
				case 0: //CHECKIN
					if (_config.AreTrackingStatusesSet)
					{
						if (_config.TrackingStatus.Length == 1)
							SetStatusAndTime(_config.Status, _config.TrackingStatus[0], _config.StartTime);
						else if (_config.TrackingStatus.Length > 1)
						{
							_entityForm.Form.MessageBox(i => {
									SetStatusAndTime(_config.Status, _config.TrackingStatus[i], _config.StartTime);
									if (_config.IsLocationCaptureEnabled)
										TrySetLocation(entity, _config.Latitude, _config.Longitude);
								},
								"Select status:", true, Localization.Get("Cmd.Cancel"),
								_config.TrackingStatus.Select(v => metaProp.GetLabelForStringListOption(v)).ToArray());
							return;
						}
					}
					else // set default value
						entity.TrySetValue(_config.StartTime, DateTime.Now);

					if (_config.IsLocationCaptureEnabled)
						TrySetLocation(entity, _config.Latitude, _config.Longitude);
					break;

				case 1: //CHECKOUT
					if (_config.AreTrackingStatusesSet)
					{
						if (_config.StopTracking.Length == 1)
							SetStatusAndTime(_config.Status, _config.StopTracking[0], _config.StopTime);
						else if (_config.StopTracking.Length > 1)
						{
							_entityForm.Form.MessageBox(i => {
									SetStatusAndTime(_config.Status, _config.StopTracking[i], _config.StopTime);
									SetDuration(_config.StartTime, _config.StopTime);
								},
								"Select status:", true, Localization.Get("Cmd.Cancel"),
								_config.StopTracking.Select(v => metaProp.GetLabelForStringListOption(v)).ToArray());
							return;
						}
					}
					else // set default value
						entity.TrySetValue(_config.StopTime, DateTime.Now);

					SetDuration(_config.StartTime, _config.StopTime);
					break;
			}
		}

		public bool CanExecuteCommand(FormCommand command)
		{
			if (command == null)
				throw new ArgumentNullException(nameof(command));
			if (!_config.IsValid)
				return false;

			SetCommandLabel(command, CheckInState);
			// Side effect: in state 1, when the status already lies in StopTracking, stop time and
			// duration are written at once and the command is reported unavailable.
			if (CheckInState == 0 && IsStatusHandlingEnabled(_config.IsCanStartTrackingStatusSet, _config.CanStartTracking))
				return true;
			if (CheckInState == 1 && CheckStatusConfigMatch(_config.StopTracking))
			{
				SetCheckOutValues();
				return false;
			}
			if (CheckInState == 1 && IsStatusHandlingEnabled(_config.IsCanStopTrackingStatusSet, _config.CanStopTracking))
				return true;
			return false;
		}
	}
}

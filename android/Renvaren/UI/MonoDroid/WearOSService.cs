/*
 * Links the phone app to a paired Wear OS watch through the Wearable Data API over one
 * GoogleApiClient. Building the service starts the connection, and once it connects the service
 * registers itself as a data listener; a suspension unregisters it. Incoming data items are routed
 * by URI path: detail-item responses are decoded by their type code and raised as DataReceived,
 * and three request paths raise QuestionRequested with Current, Previous or Next. SendData goes
 * the other way, packing a dictionary into a data map that it puts as an urgent data item.
 */
using Android.Gms.Common.Apis;
using Android.Gms.Wearable;
using System.Linq;
using System.Collections.Generic;
using System;
using Android.Gms.Common;
using Android.OS;
using Java.Interop;

namespace Renvaren.UI.MonoDroid
{
    public class WearOSService : Java.Lang.Object, IWearOSService, IDataApiDataListener
    {
        /// <summary>
        /// Serves as the context for building the client and is released on dispose.
        /// </summary>
        BaseActivity _activity;
        /// <summary>
        /// Created once in the constructor and shared by listener registration, IsConnected and
        /// SendData.
        /// </summary>
        GoogleApiClient _client;

        public WearOSService(BaseActivity activity)
        {
            _activity = activity;
            _client = new GoogleApiClient.Builder(_activity)
                .AddApi(WearableClass.API)
                .AddConnectionCallbacks(OnGoogleClientConnected, OnGoogleClientConnectionSuspended)
                .AddOnConnectionFailedListener(OnGoogleClientConnectionFailed)
                .Build();

            // The data listener is not added here but in OnGoogleClientConnected, so events are
            // handled only after the connection succeeds.
            if (!_client.IsConnected) _client.Connect();
        }

        protected override void Dispose(bool disposing)
        {
            // Cleared on both dispose paths, including the finalizer path where disposing is
            // false.
            _activity = null;

            if (disposing)
            {
                // Runs before Disconnect because the removal call is passed the same client.
                WearableClass.DataApi.RemoveListener(_client, this);

                if (_client != null)
                {
                    _client.Disconnect();
                    _client.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private void OnGoogleClientConnected(Bundle connectionHint)
        {
            // Runs on every connect, so the listener is registered again after a suspension and
            // reconnect.
            WearableClass.DataApi.AddListener(_client, this);
        }

        private void OnGoogleClientConnectionSuspended(int cause)
        {
            WearableClass.DataApi.RemoveListener(_client, this);
        }

        /// <summary>
        /// No action is taken here; callers can see the failure only through IsConnected returning
        /// false.
        /// </summary>
        private void OnGoogleClientConnectionFailed(ConnectionResult result)
        {
        }

        void IDataApiDataListener.OnDataChanged(DataEventBuffer dataEvents)
        {
            // The buffer yields Java objects, so each one is cast to IDataEvent with JavaCast
            // before its members are read.
            foreach (var e in dataEvents)
            {
                var ev = e.JavaCast<IDataEvent>();

                // Only changed items are handled; deletions and other event types are skipped.
                if (ev.Type == DataEvent.TypeChanged)
                {
                    if (ev.DataItem.Uri.Path.Equals("/MobileCrm/DetailItem/Response"))
                    {
                        var data = DataMapItem.FromDataItem(ev.DataItem).DataMap;
                        // The type code is read first because it decides how the value entry is
                        // decoded.
                        WearDetailItemType type = (WearDetailItemType)data.GetInt("type");
                        object value = null;
                        string[] voiceValues = null;
                        string id = null;

                        // Three shapes are accepted: a typed value, a voicevalues array, or
                        // neither for DateTime only, which leaves value null to mean delete. Any
                        // other shape is dropped without raising an event.
                        if (data.ContainsKey("value"))
                        {
                            if (type == WearDetailItemType.String)
                            {
                                value = data.GetString("value");
                            }
                            else if (type == WearDetailItemType.Boolean)
                            {
                                value = data.GetBoolean("value");
                            }
                            else if (type == WearDetailItemType.Integer)
                            {
                                value = data.GetInt("value");
                            }
                            else if (type == WearDetailItemType.Decimal)
                            {
                                // Expects the four ints produced by decimal.GetBits in SendData; a
                                // list of any other length leaves value null, and the event is
                                // still raised.
                                var list = data.GetIntegerArrayList("value");
                                if (list != null && list.Count == 4)
                                {
                                    value = new decimal(new int[] { (int)list[0], (int)list[1], (int)list[2], (int)list[3] });
                                }
                            }
                            else if (type == WearDetailItemType.DateTime)
                            {
                                // The long holds DateTime ticks, which are read as UTC and
                                // converted to local time.
                                value = new DateTime(data.GetLong("value"), DateTimeKind.Utc).ToLocalTime();
                            }
                            else if (type == WearDetailItemType.Choice)
                            {
                                // A choice carries the selected value and a separate item id.
                                value = data.GetInt("value");
                                id = data.GetString("id");
                            }
                            else if (type == WearDetailItemType.LinkAddress)
                            {
                                value = data.GetString("value");
                            }
                            else
                            {
                                // This return leaves the whole handler, so later events in the
                                // same buffer are not processed.
                                return; // invalid type
                            }
                        }
                        else if (data.ContainsKey("voicevalues"))
                        {
                            voiceValues = data.GetStringArray("voicevalues");
                        }
                        else if (type == WearDetailItemType.DateTime) // a watch sends DateTime item with empty value to delete it
                        {
                        }
                        else 
                        {
                            return; // invalid
                        }

                        // Value may be null here, for a DateTime deletion, for voice input, or for
                        // a decimal list of the wrong length.
                        RaiseOnDataReceived(type, value, voiceValues, id);
                    }
                    else if (ev.DataItem.Uri.Path.Equals("/MobileCrm/DetailItem/GetCurrent"))
                    {
                        RaiseQuestionRequested(RequestedQuestionType.Current);
                    }
                    else if (ev.DataItem.Uri.Path.Equals("/MobileCrm/DetailItem/GetPrevious"))
                    {
                        RaiseQuestionRequested(RequestedQuestionType.Previous);
                    }
                    else if (ev.DataItem.Uri.Path.Equals("/MobileCrm/DetailItem/GetNext"))
                    {
                        RaiseQuestionRequested(RequestedQuestionType.Next);
                    }
                   
                }
            } // foreach 
        }

        private void RaiseQuestionRequested(RequestedQuestionType type)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null handler.
            var handler = QuestionRequested;
            if (handler != null)
            {
                QuestionRequestedEventArgs arg = new QuestionRequestedEventArgs
                {
                    Type = type,
                };

                handler(this, arg);
            }
        }

        private void RaiseOnDataReceived(WearDetailItemType type, object value, string[] voiceValues, string id)
        {
            // The handler is copied to a local for the same reason as in RaiseQuestionRequested.
            var handler = DataReceived;
            if (handler != null)
            {
                WearDataReceivedEventArgs arg = new WearDataReceivedEventArgs
                {
                    Type = type,
                    Value = value,
                    VoiceValues = voiceValues,
                    Id = id
                };

                handler(this, arg);
            }
        }

        public bool IsConnected
        {
            // Guards against a null client.
            get { return _client != null && _client.IsConnected; }
        }

        public void SendData(string path, IDictionary<string, object> data)
        {
            // Puts at the same path replace the earlier data item there, so each path holds only
            // the latest map.
            var req = PutDataMapRequest.Create(path);
            var dataMap = req.DataMap;

            foreach (var value in data)
            {
                // Entries with an empty key or a null value are skipped without error.
                if (!String.IsNullOrEmpty(value.Key) && value.Value != null)
                {
                    // Enums are sent as their int value, which matches how OnDataChanged casts the
                    // type code back. Decimals become the four GetBits ints, DateTime becomes its
                    // Ticks, and sequences of ints or strings become array lists. Any other type
                    // throws NotSupportedException before anything is put.
                    if (value.Value is bool)
                        dataMap.PutBoolean(value.Key, (bool)value.Value);
                    else if (value.Value is int || value.Value.GetType().IsEnum)
                        dataMap.PutInt(value.Key, (int)value.Value);
                    else if (value.Value is long)
                        dataMap.PutLong(value.Key, (long)value.Value);
                    else if (value.Value is float)
                        dataMap.PutFloat(value.Key, (float)value.Value);
                    else if (value.Value is double)
                        dataMap.PutDouble(value.Key, (double)value.Value);
                    else if (value.Value is decimal)
                        dataMap.PutIntegerArrayList(value.Key, decimal.GetBits((decimal)value.Value).Select(i => (Java.Lang.Integer)i).ToArray());
                    else if (value.Value is string)
                        dataMap.PutString(value.Key, (string)value.Value);
                    else if (value.Value is DateTime)
                        dataMap.PutLong(value.Key, ((DateTime)value.Value).Ticks);
                    else if (value.Value is IEnumerable<int>) 
                        dataMap.PutIntegerArrayList(value.Key, ((IEnumerable<int>)value.Value).Select(i => (Java.Lang.Integer)i).ToList());
                    else if (value.Value is IEnumerable<string>) 
                        dataMap.PutStringArrayList(value.Key, ((IEnumerable<string>)value.Value).ToList());
                    else
                        throw new NotSupportedException(string.Format("The type of argument '{0}' is not supported: {1}.", value.Key, value.Value.GetType()));
                }
            }

            // A put whose content is identical to the current item does not count as a change, so
            // these fresh ticks make each put differ. This key also overwrites any caller entry
            // named timestamp.
            dataMap.PutLong("timestamp", DateTime.UtcNow.Ticks); // to always trigger OnDataChanged event

            // SetUrgent requests immediate delivery to the watch; the pending result is not
            // awaited.
            WearableClass.DataApi.PutDataItem(_client, req.SetUrgent().AsPutDataRequest());
        }

        /// <summary>
        /// Raised once for each accepted response item, after its value has been decoded.
        /// </summary>
        public event EventHandler<WearDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Raised for each GetCurrent, GetPrevious or GetNext item; the arguments carry only the
        /// direction.
        /// </summary>
        public event EventHandler<QuestionRequestedEventArgs> QuestionRequested;
    }
}

/*
 * Integer request codes, each one distinct, so an incoming result can be matched to the request
 * that started it.
 */
namespace Renvaren.UI.MonoDroid
{
	public static class RequestCodes
	{
		public const int Barcode = 10000;
		public const int SystemOverlay = 17365488;
		public const int CamCardScanning = 4097;
		public const int NewCalendarEvent = 10001;
		public const int CapturePhoto = 1000;
		public const int ChoosePhoto = 1001;
		public const int OpenDocument = 1002;
		public const int RecordAudio = 1003;
		public const int RecordVideo = 1004;
		public const int ChooseMultiplePhoto = 1005;
		public const int SendEmail = 1;
		public const int EnableBluetooth = 20000;
		public const int LocationResolution = 1337;
		public const int CheckTTSData = 1338;
	}
}

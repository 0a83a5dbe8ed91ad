namespace Renvaren.Controls.Toolkit
{
	/// <summary>
	/// Tuning of the flick motion of the looping selector: the speed cap (pixels per second), the
	/// speed at which the motion parks, and the friction factor applied per second.
	/// </summary>
	internal static class MotionParameters
	{
		public static double MaximumSpeed = 4000.0;
		public static double ParkingSpeed = 80.0;
		public static double Friction = 0.2;
	}
}

/*
 * Models a flick that slows geometrically: speed is multiplied by MotionParameters.Friction per
 * unit of time, capped at MaximumSpeed, and stops at ParkingSpeed. These helpers give the stop
 * time, the travel distance and a matching easing curve.
 */
using System;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace Renvaren.Controls.Toolkit {
	internal static class PhysicsConstants {
		internal static double GetStopTime(Point initialVelocity) {
			double speed = Math.Min(Math.Sqrt((initialVelocity.X * initialVelocity.X) + (initialVelocity.Y * initialVelocity.Y)), MotionParameters.MaximumSpeed);
			if(MotionParameters.ParkingSpeed >= speed) {
				return 0.0;
			}
			// Solves speed × Friction^t = ParkingSpeed for t.
			return Math.Log(MotionParameters.ParkingSpeed / speed) / Math.Log(MotionParameters.Friction);
		}

		internal static Point GetStopPoint(Point initialVelocity) {
			double speed = Math.Sqrt((initialVelocity.X * initialVelocity.X) + (initialVelocity.Y * initialVelocity.Y));
			Point velocity = initialVelocity;
			if(speed > MotionParameters.MaximumSpeed && speed > 0) {
				velocity.X *= MotionParameters.MaximumSpeed / speed;
				velocity.Y *= MotionParameters.MaximumSpeed / speed;
			}
			// Distance is the integral of v·Friction^t from 0 to the stop time, which equals
			// v·(Friction^T − 1)/ln Friction.
			double singleCoordBase = (Math.Pow(MotionParameters.Friction, GetStopTime(velocity)) - 1) / Math.Log(MotionParameters.Friction);
			return new Point(velocity.X * singleCoordBase, velocity.Y * singleCoordBase);
		}

		internal static EasingFunctionBase GetEasingFunction(double stopTime) {
			// Exponent stopTime·ln Friction ties the ease to the same decay used for the stop
			// time.
			ExponentialEase easingFunction = new ExponentialEase { Exponent = stopTime * Math.Log(MotionParameters.Friction)};
			easingFunction.EasingMode = EasingMode.EaseIn;
			return easingFunction;
		}
	}
}

/*
 * Resolves the content URIs of the calendar provider's Calendars, Events and Reminders tables
 * through raw JNI calls. Each property finds the Java class and the id of its static CONTENT_URI
 * field on first use, caches both in static fields, and on every call reads that static field and
 * wraps the returned Java reference as a managed Uri.
 */
using System;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.Provider;
using Android.Database.Sqlite;

namespace Renvaren.UI.MonoDroid
{
	static class ContentUri
	{
		/// <summary>
		/// A zero value means the field id has not been resolved yet; each property tests only its
		/// own field id before resolving.
		/// </summary>
		public static IntPtr CONTENT_URI_jfieldId_calendar, CONTENT_URI_jfieldId_event, CONTENT_URI_jfieldId_reminder;

		/// <summary>
		/// Set in the same step as the matching field id, so a non-zero field id implies its class
		/// reference is set.
		/// </summary>
		public static IntPtr CalendarContract_class_ref, EventContract_class_ref, ReminderContract_class_ref;

		public static Android.Net.Uri CalendarContentUri
		{
			get
			{
				if (CONTENT_URI_jfieldId_calendar == IntPtr.Zero)
				{
					// '$' names the nested Java class; "Landroid/net/Uri;" is the JNI type
					// signature for android.net.Uri.
					CalendarContract_class_ref = Android.Runtime.JNIEnv.FindClass("android/provider/CalendarContract$Calendars");
					CONTENT_URI_jfieldId_calendar = Android.Runtime.JNIEnv.GetStaticFieldID(CalendarContract_class_ref, "CONTENT_URI", "Landroid/net/Uri;");
				}

				// TransferLocalRef hands the local reference from GetStaticObjectField to the
				// managed wrapper, which takes over releasing it.
				return Java.Lang.Object.GetObject<Android.Net.Uri>(Android.Runtime.JNIEnv.GetStaticObjectField(CalendarContract_class_ref, CONTENT_URI_jfieldId_calendar), Android.Runtime.JniHandleOwnership.TransferLocalRef);
			}
		}

		public static Android.Net.Uri EventContentUri
		{
			get
			{
				if (CONTENT_URI_jfieldId_event == IntPtr.Zero)
				{
					EventContract_class_ref = Android.Runtime.JNIEnv.FindClass("android/provider/CalendarContract$Events");
					CONTENT_URI_jfieldId_event = Android.Runtime.JNIEnv.GetStaticFieldID(EventContract_class_ref, "CONTENT_URI", "Landroid/net/Uri;");
				}

				return Java.Lang.Object.GetObject<Android.Net.Uri>(Android.Runtime.JNIEnv.GetStaticObjectField(EventContract_class_ref, CONTENT_URI_jfieldId_event), Android.Runtime.JniHandleOwnership.TransferLocalRef);
			}
		}

		public static Android.Net.Uri ReminderContentUri
		{
			get
			{
				if (CONTENT_URI_jfieldId_reminder == IntPtr.Zero)
				{
					ReminderContract_class_ref = Android.Runtime.JNIEnv.FindClass("android/provider/CalendarContract$Reminders");
					CONTENT_URI_jfieldId_reminder = Android.Runtime.JNIEnv.GetStaticFieldID(ReminderContract_class_ref, "CONTENT_URI", "Landroid/net/Uri;");
				}

				return Java.Lang.Object.GetObject<Android.Net.Uri>(Android.Runtime.JNIEnv.GetStaticObjectField(ReminderContract_class_ref, CONTENT_URI_jfieldId_reminder), Android.Runtime.JniHandleOwnership.TransferLocalRef);
			}
		}
	}
}

/*
 * Binds the Java GeoJSON and Geometry interfaces, with each Register attribute naming the Java
 * method, its JNI signature and the invoker handler that forwards the call. IGeometry extends
 * IGeoJSON, so every geometry also reports Type and serializes through ToJson.
 */
using System;
using Android.Runtime;

namespace Com.Mapbox.Services.Commons.Geojson {
	[Register ("com/mapbox/services/commons/geojson/GeoJSON", "", "Com.Mapbox.Services.Commons.Geojson.IGeoJSONInvoker")]
	public interface IGeoJSON : IJavaObject, IDisposable {

		string Type {
			[Register ("getType", "()Ljava/lang/String;", "GetGetTypeHandler:Com.Mapbox.Services.Commons.Geojson.IGeoJSONInvoker, MapBoxSDK")]get;
		}

		[Register ("toJson", "()Ljava/lang/String;", "GetToJsonHandler:Com.Mapbox.Services.Commons.Geojson.IGeoJSONInvoker, MapBoxSDK")]
		string ToJson ();

	}

	[Register ("com/mapbox/services/commons/geojson/Geometry", "", "Com.Mapbox.Services.Commons.Geojson.IGeometryInvoker")]
	[global::Java.Interop.JavaTypeParameters (new string [] {"T"})]
	public interface IGeometry : IGeoJSON, IJavaObject, IDisposable {
		// This is a plain Java.Lang.Object because the JNI signatures use Ljava/lang/Object; in
		// place of T, so callers must cast to the concrete coordinate type.
		Java.Lang.Object JCoordinates {
			[Register ("getCoordinates", "()Ljava/lang/Object;", "GetGetCoordinatesHandler:Com.Mapbox.Services.Commons.Geojson.IGeometryInvoker, MapBoxSDK")]get;
			[Register ("setCoordinates", "(Ljava/lang/Object;)V", "GetSetCoordinates_Ljava_lang_Object_Handler:Com.Mapbox.Services.Commons.Geojson.IGeometryInvoker, MapBoxSDK")]set;
		}

	}
}

/*
 * Finds an installed business card scanning app through its content providers, launches its
 * capture activity and turns the returned intent into one response string. Reading IsAppInstalled
 * queries each provider for a version and remembers the index of the provider with the highest
 * one. StartScanning uses that index to pick the package, so the property must be read first. The
 * scan result comes back to the activity as an activity result, which HandleResponseUrl formats.
 */
using System;
using Android.App;
using Android.Content;
using Renvaren.UI;

namespace Renvaren.UI.MonoDroid
{
    public class BusinessCardScanner : IBusinessCardScanner
    {
        private BaseActivity _activity;
        /// <summary>
        /// Index shared by providers and packageNames; it stays -1 until IsAppInstalled gets a row
        /// from some provider.
        /// </summary>
        private int _chooseWhichPackageName = -1;

        public BusinessCardScanner(BaseActivity activity)
        {
            _activity = activity;
        }

        public string AppKey { get; set; }
        public bool SaveCardImage { get; set; }

        /// <summary>
        /// A provider that is not present gives a null cursor and is skipped. The highest version
        /// wins: if the first two providers report 1.2 and 1.6, the index becomes 1 and the result
        /// is true. A best version below 1.5 still sets the index, but the property returns false.
        /// </summary>
        public bool IsAppInstalled
        {
            get
            {
                float maxVersion = -1;

                for (int i = 0; i < providers.Length; i++)
                {
                    var uri = Android.Net.Uri.Parse(providers[i]);

                    using (var cursor = ((Android.Content.Context)_activity).ContentResolver.Query(uri, new string[] { "version" }, null, null, null))
                    {
                        if (cursor != null)
                        {
                            if (cursor.MoveToFirst())
                            {
                                float version = cursor.GetFloat(0);

                                if (version > maxVersion)
                                {
                                    _chooseWhichPackageName = i;
                                    maxVersion = version;
                                }
                            }
                            cursor.Close();
                        }
                    }
                }

                if (1.5 <= maxVersion)
                {
                    return true;
                }

                return false;
            }
        }

        public event EventHandler<EventArgs> HandleResult;

        public void StartScanning()
        {
            // The scan intent is sent only when read external storage permission is granted; on
            // refusal nothing is launched and no result arrives.
            BaseActivity.Instance.CheckPermissions(new string[] { Android.Manifest.Permission.ReadExternalStorage }, (p, r) =>
            {
                if (r[0] == Android.Content.PM.Permission.Granted)
                {
                    Intent intent = new Intent();

                    intent.PutExtra("app_key", AppKey);
                    intent.PutExtra("openapilib_version", "1.5");
                    intent.PutExtra("saveCard", 0); // 0为不保存，1保存
                    intent.PutExtra("returnCropImage", SaveCardImage ? 1 : 0); // 返回裁切后的图片(0为不带图片，1为带图片)
                    intent.PutExtra("language", "");
                    // Explicit target inside the package chosen by IsAppInstalled, so an index of
                    // -1 cannot be used here.
                    intent.SetClassName(packageNames[_chooseWhichPackageName], "com.intsig.camcard.api.OpenApiActivity");
                    _activity.StartActivityForResult(intent, 4097);
                }
            });
        }

        /// <summary>
        /// Returns an empty string when data is null. On success, image path "/p.jpg" and VCF text
        /// "V" give "vcf=image=/p.jpg|V"; with no path the result starts "vcf=image=|". On any
        /// other result code it gives "vcf=error=" plus the code, ": " and the message.
        /// </summary>
        public static String HandleResponseUrl(Result resultCode, Intent data)
        {
            string response = string.Empty;
            if (data != null)
            {
                if (resultCode == Result.Ok)
                {
                    response += "vcf=image=";
                    String trimedImagePath = data.GetStringExtra(EXTRA_KEY_IMAGE);
                    if (!string.IsNullOrEmpty(trimedImagePath))
                    {
                        response += trimedImagePath;
                    }
                    response += "|";
                    response += data.GetStringExtra(EXTRA_KEY_VCF);
                }
                else
                {
                    response += "vcf=error=";
                    response += data.GetStringExtra(ERROR_CODE);
                    response = response + ": " + data.GetStringExtra(ERROR_MESSAGE);
                }
            }

            return response;
        }

        public static String EXTRA_KEY_VCF = "result_vcf"; //识别后的结果(VCF格式的字符串)
        public static String EXTRA_KEY_IMAGE = "result_trimed_image"; //识别后的图片路径
        public static String ERROR_CODE = "error-code";
        public static String ERROR_MESSAGE = "error-message";

        /// <summary>
        /// Provider URIs and package names are paired by position, so both arrays must keep the
        /// same order and length.
        /// </summary>
        private static string[] providers = { "content://com.intsig.provider.asia.openapi/", "content://com.intsig.provider.lite.openapi/", "content://com.intsig.provider.litecn.openapi/", "content://com.intsig.provider.latam.openapi/" };
        private static string[] packageNames = { "com.intsig.BizCardReader", "com.intsig.BCRLite", "com.intsig.BCRLite_cn", "com.intsig.BCRLatam" };

    }
}

/*
 * Gives callers one lazily created shared NavigationUtil, each instance holding its own
 * BarcodeNavMode made at construction.
 */
namespace Renvaren.UI
{
    public class NavigationUtil
    {
		private static NavigationUtil _instance;

        public BarcodeNavMode BarcodeNavMode { get; private set; }

        public NavigationUtil()
        {
            this.BarcodeNavMode = new BarcodeNavMode();
        }

		public static NavigationUtil Instance
		{
			get
			{
				// The first read creates the instance; later reads return that same object.
				if (_instance == null) 
				{
					_instance = new NavigationUtil();
				}
				return _instance;
            }
		}
    }
}

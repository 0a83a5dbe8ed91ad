namespace MobileCrm.Data.Logging.Usage
{
	/// <summary>
	/// A width and height in pixels (e.g. the screen resolution sent with usage hits).
	/// </summary>
	public struct Dimensions
	{
		public Dimensions(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public int Width { get; }
		public int Height { get; }

		public override string ToString()
		{
			return Width + "x" + Height;
		}
	}
}

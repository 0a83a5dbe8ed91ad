namespace Renvaren.UI
{
	/// <summary>
	/// Size of the Grid spacing units.
	/// </summary>
	public struct GridUnit
	{
		/// <summary>
		/// Unit type.
		/// </summary>
		public GridUnitKind Kind;
		/// <summary>
		/// Size of the unit.
		/// </summary>
		public int Value;

		/// <summary>
		/// Initializes the new instance of the unit class with a given value and units kind.
		/// </summary>
		/// <param name="value">Size of created Grid column or row.</param>
		/// <param name="type">Unit type.</param>
		public GridUnit(int value, GridUnitKind type)
		{
			// Value is read as a relative weight or as pixels, depending on Kind.
			this.Value = value;
			this.Kind = type;
		}

		/// <summary>
		/// Returns an instance of the logical grid unit with specified numeric value.
		/// </summary>
		/// <param name="value">Relative size of the grid unit.</param>
		public static GridUnit Logical(int value)
		{
			return new GridUnit(value, GridUnitKind.Logical);
		}

		/// <summary>
		/// Returns an instance of the pixel Grid unit with specified numeric value.
		/// </summary>
		/// <param name="value">Pixel width of the grid unit.</param>
		public static GridUnit Pixel(int value)
		{
			return new GridUnit(value, GridUnitKind.Pixel);
		}
	}
}

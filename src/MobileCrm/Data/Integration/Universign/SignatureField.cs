namespace MobileCrm.Data.Integration.Universign
{
	/// <summary>
	/// Where a signature goes: a named field, or a position (page, x, y), or an anchor text with offsets.
	/// </summary>
	public class SignatureField
	{
		public SignatureField(string name, int? x, int? y, int page)
		{
			Name = name;
			X = x;
			Y = y;
			Page = page;
		}

		public SignatureField(string name, int? x, int? y, int page, int? anchorXOffset, int? anchorYOffset, bool anchorIgnoreIfNotPresent)
			: this(name, x, y, page)
		{
			AnchorXOffset = anchorXOffset;
			AnchorYOffset = anchorYOffset;
			AnchorIgnoreIfNotPresent = anchorIgnoreIfNotPresent;
		}

		/// <summary>
		/// A field of the signer at signerIndex, drawn by patternName ("invisible" ...) with a label.
		/// </summary>
		public SignatureField(string name, int? x, int? y, int page, int signerIndex, string patternName, string label)
			: this(name, x, y, page)
		{
			SignerIndex = signerIndex;
			PatternName = patternName;
			Label = label;
		}

		public string Name { get; private set; }
		public int? X { get; private set; }
		public int? Y { get; private set; }
		public int Page { get; private set; }
		public int? AnchorXOffset { get; private set; }
		public int? AnchorYOffset { get; private set; }
		public bool AnchorIgnoreIfNotPresent { get; private set; }
		public int SignerIndex { get; private set; }
		public string PatternName { get; private set; }
		public string Label { get; private set; }

		/// <summary>
		/// The position (page, x, y) of a field placed by coordinates.
		/// </summary>
		public Position Position
		{
			get { return new Position(Page, X, Y); }
		}
	}

	public class Position
	{
		public Position(int page, int? x, int? y)
		{
			Page = page;
			X = x;
			Y = y;
		}

		public int Page { get; }
		public int? X { get; }
		public int? Y { get; }
	}
}

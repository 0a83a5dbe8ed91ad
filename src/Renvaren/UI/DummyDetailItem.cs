namespace Renvaren.UI
{
	/// <summary>
	/// The dummy <see cref="IDetailItem"/> implementation which is not displayed. 
	/// </summary>
	public class DummyDetailItem : IDetailItem
	{
		/// <summary>
		/// Item name should coresponds to <see cref="Renvaren.Design.Form.Page.Item.Name"/> in <see cref="Renvaren.Design.Form"/>.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Data-bound property name as specified in <see cref="Renvaren.Design.Form.Page.Item.DataMember"/> in <see cref="Renvaren.Design.Form"/>. This property is automotically set by <see cref="IDetailView.DataBind(object)"/> method through delegate passed in via a constructor.
		/// </summary>
		public string DataMember { get; set; }
		/// <summary>
		///  Label of the displayed label in the <see cref="IDetailView"/>.
		/// </summary>
		public string Label { get; set; }
		/// <summary>
		/// The message that is displayed together with the error indicator when <see cref="IDetailView.ItemValidating"/> event is cancelled.
		/// </summary>
		public string ErrorMessage { get; set; }
		/// <summary>
		/// Determines whether the item can be edited (<see langword="true"/>) or not (<see langword="false"/>). <see cref="IDetailItemLink"/> is enabled by default.
		/// </summary>
		public bool IsEnabled { get; set; }
		/// <summary>
		/// Determines whether the item is shown (<see langword="true"/>) or not (<see langword="false"/>).
		/// </summary>
		public bool IsVisible { get; set; }
		/// <summary>
		/// The value of the item. This value is automatically set by <see cref="IDetailView.DataBind(object)"/> method.
		/// </summary>
		public object Value { get; set; }
		/// <summary>
		/// If <c>true</c> then item should set value to null rather than to empty string.
		/// </summary>
		public bool IsNullable { get; set; }
		/// <summary>
		/// If <c>true</c> then OnValidating is fired.
		/// </summary>
		public bool Validate { get; set; }
		/// <summary>
		/// Style of the item.
		/// </summary>
		public IDetailViewItemStyle ItemStyle { get; set; }
		public string SupportingText { get; set; }
	}
}

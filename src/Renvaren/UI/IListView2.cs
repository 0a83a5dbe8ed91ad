using System;
using Renvaren.UI.DalveRo;

namespace Renvaren.UI
{
	/// <summary>
	/// List view with aditional filtering options
	/// </summary>
	public interface IListView2 : IFilterListView
	{
		/// <summary>
		/// Gets or sets a value indicating whether rows are vertical or horizontal.
		/// </summary>
		/// <value><c>true</c> if vertical; otherwise, rows are horizontal (this is default).</value>
		bool IsVertical { get; set; }

		/// <summary>
		/// Gets or sets the maximum count of the columns in the list view, if IsVertical is true.
		/// </summary>
		/// <value>The maximum number of columns for list view in vertical mode. Zero (0) means unlimited.</value>
		int MaxColumns { get; set; }

		/// <summary>
		/// Gets or sets the maximum count of the rows in the list view, if IsVertical is false.
		/// </summary>
		/// <value>The maximum number of rows for list view in horizontal mode. Zero (0) means unlimited.</value>
		int MaxRows { get; set; }

		/// <summary>
		/// Updates the row template.
		/// </summary>
		/// <param name="rowIndex">Index of the row.</param>
		void UpdateRowTemplate(int rowIndex);

		/// <summary>
		/// Adds the list template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="width">The width of the template.</param>
		/// <param name="height">The hight of the template.</param>
		/// <param name="backColorArgb">The background color.</param>
		/// <param name="innerBackColorArgb">The inner background color.</param>
		/// <param name="margin">The margin {left, right, top, bottom}.</param>
		/// <param name="templateIndex">Index of the template.</param>
		/// <param name="binding">Reserved for internal use only. For creating an inner template you must use the other AddListTemplate method (without the binding parameter).</param>
		/// <returns>-1 if addition of template failed; other index of template.</returns>
		int AddListTemplate(string templateName, int width, int height, int backColorArgb, int innerBackColorArgb, int[] margin, int templateIndex, object binding);

		/// <summary>
		/// Occurs when a inner row is clicked.
		/// </summary>
		event EventHandler<InnerRowClickEventArgs> InnerRowClick;

		/// <summary>
		/// Indicates whether we want to zoom inner rows so that they occupy the whole width of the list view
		/// </summary>
		/// <value><c>true</c> if zoom inner rows, otherwise, <c>false</c>.</value>
		bool ShrinkToFit { get; set; }
	} 
}

/*
 * Describes an entity list that parses view definitions, builds fetch queries and repositories,
 * and holds filters, row templates and configuration. ParseViewHandler lets a caller take each
 * view as a name, kind, version and a reader over its definition, together with a context of the
 * caller's type T. It returns a bool.
 */
using System.Collections.Generic;
using System.IO;
using MobileCrm.Data.FetchXml;
using Renvaren.UI;

namespace MobileCrm.UI
{
	public delegate bool ParseViewHandler<T>(T context, string viewName, int kind, int version, TextReader reader);

	public interface IDynamicEntityList
	{
		bool ParseViews(List<KeyValuePair<string, object>> views, ViewMode listMode, out object initialView);
		bool ParseViews<T>(T context, ParseViewHandler<T> consumer);
		IFilterListView ListView { get; }
		string EntityName { get; }
        Fetch LoadDataQuery(string filterText = null);
		MobileCrm.Data.DynamicRepository LoadRepository(IFilterListView view);
		bool CanCreate(bool allowInline = false);
		FilterGroup FilterGroup { get; }
		IList<MobileCrm.UI.ListTemplateManager.RowInfo> RowTemplates { get; }
		TextReader OpenConfiguration();
		void LoadConfiguration(ViewMode mode);
		int SelectTemplateWorkflow(object sender, object rowData, bool selected, IList<ListViewCell> cellStyles);
		void LoadSaveFilter(bool save);
	}
}

/*
 * Reads, writes and reports the type of a variable's value along a member path.
 */
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	public interface IVariable
	{
		object GetValue(string[] path);
		void SetValue(string[] path, object value);
		CrmType GetValueType(string[] path);
	}
}

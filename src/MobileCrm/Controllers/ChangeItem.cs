/*
 * Describes one changed record for display, with labels that fall back when an explicit label or
 * primary name is missing.
 */
using System;

namespace MobileCrm.Controllers
{
	public class ChangeItem
	{
		public string EntityLabel {
			get { return _entityLabel ?? _localizedEntityName; }
			set { _entityLabel = value; }
		}
		string _entityLabel, _localizedEntityName;

		public string EntityName {
			get { return _entityName; }
			set {
				_entityName = value;
				// Resolves the localized name once per assignment; EntityLabel returns it whenever
				// no explicit label has been set.
				_localizedEntityName = _entityName == null ? "<NULL>" : Localization.Get(_entityName);
			}
		}
		string _entityName;

		public string PrimaryName { get; set; }
		public Guid Id { get; set; }
		public string Operation { get; set; }
		public string Label { get { return string.IsNullOrEmpty(PrimaryName) ? Id.ToString() : PrimaryName; } }
		public string ExceptionText { get; set; }
		public bool WasDeleted { get; set; }
	}
}

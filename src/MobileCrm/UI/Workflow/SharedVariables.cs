/*
 * Serializable list of named shared variables. Name, InnerType and CrmType are written to XML,
 * while Variable and Property hold runtime objects and are excluded by XmlIgnore.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using MobileCrm.Data;
using Renvaren.Data;

namespace MobileCrm.UI.Workflow
{
	public class SharedVariables
	{
		public List<SharedVariable> Variables
		{
			get;
			set;
		}
	}

	public class SharedVariable
	{
		public string InnerType
		{
			get;
			set;
		}

		public CrmType CrmType
		{
			get;
			set;
		}

		public string Name
		{
			get;
			set;
		}

		[XmlIgnore]
		public object Variable
		{
			get;
			set;
		}

		[XmlIgnore]
		public object Property
		{
			get;
			set;
		}
	}
}

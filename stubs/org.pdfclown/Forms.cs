// Stands in for PDF Clown's interactive forms and annotations (org.pdfclown.documents.interaction.*):
// Form, Fields, Field, SignatureField, DefaultStyle, Widget and its appearance states. The fields are
// written into the PDF by Document when the file is saved.
using System.Collections.Generic;
using System.Drawing;
using org.pdfclown.documents;
using org.pdfclown.documents.contents.xObjects;
using org.pdfclown.documents.interaction.annotations;
using org.pdfclown.objects;

namespace org.pdfclown.documents.interaction.forms
{
	public sealed class Form
	{
		internal Form(Document document)
		{
			Fields = new Fields();
			BaseDataObject = new PdfDictionary();
			if (document.Pdf.Internals.Catalog.Elements.ContainsKey("/AcroForm"))
			{
				var fields = document.Pdf.AcroForm.Fields;
				for (int i = 0; i < fields.Count; i++)
					Fields.Load(new Field(fields[i].Name, null, null));
				Fields.Written = true;
			}
		}

		public Fields Fields { get; }

		/// <summary>
		/// Extra entries of the AcroForm dictionary (e.g. /SigFlags).
		/// </summary>
		public PdfDictionary BaseDataObject { get; }
	}

	public sealed class Fields
	{
		readonly Dictionary<string, Field> m_fields = new Dictionary<string, Field>();

		internal bool Written { get; set; }

		public int Count { get { return m_fields.Count; } }

		public ICollection<Field> Values { get { return m_fields.Values; } }

		public void Add(Field field)
		{
			m_fields.Add(field.Name, field);
			Written = false;
		}

		internal void Load(Field field)
		{
			m_fields[field.Name] = field;
		}
	}

	public class Field
	{
		internal Field(string name, Widget widget, string fieldType)
		{
			Name = name;
			Widget = widget;
			FieldType = fieldType;
		}

		public string Name { get; }

		internal Widget Widget { get; }

		internal string FieldType { get; }
	}

	public sealed class SignatureField : Field
	{
		public SignatureField(string name, Widget widget) : base(name, widget, "Sig")
		{
		}
	}
}

namespace org.pdfclown.documents.interaction.forms.styles
{
	/// <summary>
	/// Default look of form fields. A signature field keeps the appearance its widget was given,
	/// so applying the style changes nothing there.
	/// </summary>
	public sealed class DefaultStyle
	{
		public double FontSize { get; set; }

		public bool GraphicsVisibile { get; set; }

		public void Apply(Field field)
		{
		}
	}
}

namespace org.pdfclown.documents.interaction.annotations
{
	/// <summary>
	/// Widget annotation of a form field: its box on the page (top-left origin, points) and its
	/// appearance.
	/// </summary>
	public sealed class Widget
	{
		public Widget(Page page, RectangleF box)
		{
			Page = page;
			Box = box;
			Appearance = new Appearance();
		}

		internal Page Page { get; }

		public RectangleF Box { get; }

		public Appearance Appearance { get; }
	}

	public sealed class Appearance
	{
		public AppearanceStates Normal { get; } = new AppearanceStates();
	}

	/// <summary>
	/// Appearance streams by state name; null is the single (default) state.
	/// </summary>
	public sealed class AppearanceStates
	{
		readonly Dictionary<string, FormXObject> m_states = new Dictionary<string, FormXObject>();

		public FormXObject this[PdfName state]
		{
			get
			{
				FormXObject form;
				return m_states.TryGetValue(state == null ? string.Empty : state.Value, out form) ? form : null;
			}
			set { m_states[state == null ? string.Empty : state.Value] = value; }
		}
	}
}

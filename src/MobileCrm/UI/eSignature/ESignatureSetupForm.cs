/*
 * Builds one detail view with three text boxes per signer, named by index, and Save reads them
 * back by those same names. Initialize and SaveAndClose each count the signers as the number of
 * signature fields, or one when there are none, so both loops must stay in step. A missing e-mail
 * shows a message and keeps the form open, and the callback gets nothing.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.Integration.Universign;
using Renvaren.UI;

namespace MobileCrm.UI.eSignature
{
	/// <summary>
	/// Asks for the signers of a document: one signer (e-mail, first and last name) for each
	/// signature field of the PDF, or a single signer when it has none. The first signer starts with
	/// the record's e-mail and name. Saving hands the signers, in order, to the callback.
	/// </summary>
	public class ESignatureSetupForm : FormController
	{
		readonly DynamicEntity _entity;
		readonly Action<List<Signer>> _signersCallback;
		readonly string[] _signatureFields;
		readonly Type _serviceType;
		IDetailView _detailView;

		public ESignatureSetupForm(DynamicEntity entity, Action<List<Signer>> signersCallback, string[] signatureFields, Type serviceType)
		{
			_entity = entity;
			_signersCallback = signersCallback;
			// A null field list counts as empty, which gives one signer with no signature field.
			_signatureFields = signatureFields ?? new string[0];
			_serviceType = serviceType;
		}

		protected override void Initialize()
		{
			base.Initialize();
			Form.Caption = Localization.Get("ESignature.Setup");
			Form.PrimaryCommand = Command.Create(this, "Save", f => f.SaveAndClose());

			_detailView = Form.AddDetailView("General", Localization.Get("DetailView.General"));
			// Three fields give items Email0 to Email2 and their name boxes; no fields give only
			// Email0.
			int count = Math.Max(1, _signatureFields.Length);
			for (int i = 0; i < count; i++)
			{
				bool first = i == 0;
				// Only index 0 is prefilled, and a null entity leaves it empty.
				AddTextItem("Email" + i, "ESignature.Email", first ? _entity?.TryGetValue<string>("emailaddress1") : null);
				AddTextItem("Firstname" + i, "ESignature.Firstname", first ? _entity?.TryGetValue<string>("firstname") : null);
				AddTextItem("Lastname" + i, "ESignature.Lastname", first ? _entity?.TryGetValue<string>("lastname") : null);
			}
			_detailView.DataSource = new object();
		}

		void AddTextItem(string name, string labelId, string value)
		{
			var item = _detailView.CreateItem<IDetailItemTextBox>();
			item.Name = name;
			item.Label = Localization.Get(labelId);
			item.Value = value;
			_detailView.AddItem(item, ControllerFactory.Instance.DefaultDetailItemStyle);
		}

		string GetText(string name)
		{
			// A value that is not a string reads as null.
			return _detailView[name].Value as string;
		}

		void SaveAndClose()
		{
			var signers = new List<Signer>();
			int count = Math.Max(1, _signatureFields.Length);
			for (int i = 0; i < count; i++)
			{
				string email = GetText("Email" + i);
				if (string.IsNullOrEmpty(email))
				{
					Form.SayText(Localization.Get("Msg.ESignatureMissingEmail"));
					return;
				}
				// Signer i gets field i; the lone signer of a PDF without fields gets null.
				SignatureField field = i < _signatureFields.Length ? new SignatureField(_signatureFields[i], null, null, 0) : null;
				// The signer order starts at 1, so index 0 becomes 1.
				signers.Add(new Signer(email, GetText("Firstname" + i), GetText("Lastname" + i), (uint)(i + 1), field));
			}
			_signersCallback(signers);
			CloseForm();
		}
	}
}

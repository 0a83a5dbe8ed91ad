/*
 * Sets a marketing list's type, member type, query and pending members from the options it is
 * opened with, then queues member additions through the "listmember" intersect entity. Options are
 * applied before the base form loads, and again when an existing list is brought back to the
 * front. A new list keeps its pending members until Save has stored the list itself.
 */
using MobileCrm.UI;
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using System.Collections;

using Renvaren.Controls.CommonControls;
using Microsoft.Identity.Client;
using MobileCrm.Data.Online;

namespace MobileCrm.Controllers.Marketing
{
	public class MarketingListForm : DynamicEntityForm
	{
		/// <summary>
		/// References waiting to be added as members. It is set only for static lists and cleared
		/// once sent or when the form clears.
		/// </summary>
		private IList<IReference> m_addList;

		protected override void Load(Dictionary<string, object> options)
		{
			if (options != null)
			{
				InitializeMembers(options);
			}
			base.Load(options);
		}

		public override void BringToFront(Dictionary<string, object> options)
		{
			base.BringToFront(options);
			if (options != null && this.EntityInstance != null && !this.EntityInstance.IsNew)
			{
				InitializeMembers(options);
			}
		}

		private void InitializeMembers(Dictionary<string, object> options)
		{
			string sourceFetch = GetOption<string>(options, "sourceFetch", null);
			IList<IReference> sources = GetOption<IList<IReference>>(options, "sources", null);
			int objectTypeCode = GetOption<int>(options, "otc", -1);
			bool isDynamic = this.EntityInstance.TryGetValue<bool>("type");
			if (this.EntityInstance.IsNew)
			{
				this.EntityInstance.TrySetValue("createdfromcode", objectTypeCode);
				this.EntityInstance.TrySetValue("membertype", objectTypeCode);
				// Any supplied source records make the list static, whatever "type" held.
				if (sources != null && sources.Count > 0)
				{
					isDynamic = false;
				}
				this.EntityInstance.TrySetValue("type", isDynamic);
			}
			else if (objectTypeCode != this.EntityInstance.TryGetValue<int>("membertype"))
			{
				sourceFetch = null;
				sources = null;
			}
			// A dynamic list stores the fetch as its query and takes no explicit members.
			if (isDynamic && !string.IsNullOrEmpty(sourceFetch))
			{
				this.EntityInstance.TrySetValue("query", sourceFetch);
				return;
			}
			if (!isDynamic)
			{
				this.m_addList = sources;
				// A new list has no saved record yet, so its members wait for Save; an existing
				// list adds them now.
				if (!this.EntityInstance.IsNew)
				{
					AddMembers(null);
					this.m_addList = null;
				}
			}
		}
		
		protected override void Save(Action continueWith)
		{
			if (this.m_addList != null)
			{
				// The base save runs first so the list exists before members are attached to it.
				base.Save(delegate {
					this.AddMembers(continueWith);
				});
				return;
			}
			base.Save(continueWith);
		}

		private void AddMembers(Action continueWith)
		{
			UpdateManyToManyReferenceRequest updateManyToManyReferenceRequest = new UpdateManyToManyReferenceRequest
			{
				IntersectEntity = "listmember",
				IntersectProperty = "entityid",
				Entity = this.EntityInstance,
				Added = this.m_addList
			};
			updateManyToManyReferenceRequest.WaitWindow = this.Form.ShowLocalizedWait("Msg.Saving");
			if (continueWith != null)
			{
				updateManyToManyReferenceRequest.Callback = delegate(object ctx) {
					continueWith();
				};
			}
			OnlineRepository.AddRequest(updateManyToManyReferenceRequest, this.EntityInstance.IsOnline);
		}

		protected override void Clear()
		{
			// Dropping pending members stops a later Save from adding them to another record.
			this.m_addList = null;
			base.Clear();
		}
	}
}

/*
 * Adds the records a user follows to the wall info. StartLoading queues an online query for up to
 * 100 postfollow rows owned by the user and then starts the base load. Whichever finishes first,
 * the base completion notice is held back until the follow callback has stored a count and names
 * grouped by entity in Params.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Linq = System.Linq.Enumerable;

namespace MobileCrm.Controllers
{
	public class UserWallInfoLoader : WallInfoLoader
	{
		bool _Finished;
		bool _NotifyFinished;

		public UserWallInfoLoader(IForm form)
			: base(form)
		{
		}		

		/// <summary>
		/// While the follow query is pending, the notice is only flagged so OnFollowingLoaded
		/// raises it later.
		/// </summary>
		protected override void OnInfoLoaded()
		{
			if (this._Finished)
				base.OnInfoLoaded();
			else
				this._NotifyFinished = true;
		}

		public override void StartLoading(IReference regardingObj)
		{
			Entity entity = new Entity { Name = "postfollow" };
			entity.AddAttribute("regardingobjectid", true);
			entity.Filter = new Filter
			{
				Conditions = new List<Condition>
				{
					new Condition
					{
						Attribute = "ownerid",
						Operator = "eq",
						Value = regardingObj.Id
					}
				}
			};

			var fetch = new Fetch { Entity = entity };
			var rep = DynamicRepository.GetInstance("postfollow", typeof(DynamicEntity), false);
			OnlineRepository.AddRequest(
				new LoadRequest
				{
					Repository = rep,
					Fetch = fetch,
					Page = 1,
					PageSize = 100, // get info for only 100 records
					Callback = this.OnFollowingLoaded
				},
				true
			);
			base.StartLoading(regardingObj);
		}

		void OnFollowingLoaded(object o)
		{
			var req = o as LoadRequest;
			if (req != null && req.Result != null)
			{
				MetaEntity meta;
				var systemuser = Metadata.SystemUserId.Id;
				var accounts = new Dictionary<string, List<string>>();
				int i = 0;
				foreach (var dyn in req.Result)
				{
					var user = (IReference) dyn["regardingobjectid"];
					// Follows of the current system user's own record are left out of both the
					// count and the list.
					if(user.Id.Equals(systemuser))
						continue;

					List<string> names;
					if (!accounts.TryGetValue(user.EntityName, out names))
					{
						names = new List<string>();
						accounts[user.EntityName] = names;
					}
					names.Add(user.PrimaryName);
					i++;
				}
				Params["following"] = i.ToString();
				// The type code comes from metadata; without a metadata entry, systemuser gets 8
				// and any other entity gets 0.
				Params["followList"] = Linq.ToArray(Linq.Select(
					accounts, pair => new object[] {
						pair.Key,
						Metadata.Entities.TryGetValue(pair.Key, out meta) ? meta.ObjectTypeCode : pair.Key.CompareTo("systemuser") == 0 ? 8 : 0,
						pair.Value.ToArray()
					}));
			}
			// Set even when the request has no result, so a held-back notice still fires.
			this._Finished = true;
			if(this._NotifyFinished)
				base.OnInfoLoaded();
		}
	}
}

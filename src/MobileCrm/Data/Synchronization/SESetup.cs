/*
 * Holds XML-serialized synchronization settings and turns them into per-device values. Deserialize
 * reads the XML and tidies the upload order. GetUploadSetup and GetThisMachineSetup each
 * deserialize again and return null when nothing beyond defaults is configured.
 * GetThisMachineSetup picks one SyncDownloaderSetup by platform flags and device class, merges
 * slow-connection limits, copies the downloader values into an SEAdvancedSetup and clamps them
 * through Normalize. UploadOrderSetup.Sort rearranges a list of MetaEntity in place in four fixed
 * passes: first entities, sequence pairs, before relations and last entities.
 */
namespace MobileCrm.Data.Synchronization
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Serialization;
	using System.ComponentModel;
	using System.Text;
	using System.IO;

	public class SESetup
	{
		/// <summary>
		/// Global slow-connection limits; the matching downloader setup can override them in
		/// GetThisMachineSetup.
		/// </summary>
		public SlowConnectionSetup OnSlowConnection;
		/// <summary>
		/// List order matters: when two candidates have equal platforms in FindApplicableSetupFor,
		/// the later one wins.
		/// </summary>
		[XmlArray("SyncDownloaderSetup"), XmlArrayItem("Setup")]
		public List<SyncDownloaderSetup> Setups;
		public UploadOrderSetup UploadOrder;

		[XmlAttribute]
		public int Version { get; set; }

		public SESetup()
		{
			Setups = new List<SyncDownloaderSetup>();
			Version = 1;
		}

		public string Serialize(bool indent = true)
		{
			//remove the xmlns:xsi and xmlns:xsd We don't want any xsi nor xsd namespaces
			var xmlns = new System.Xml.Serialization.XmlSerializerNamespaces(new[] { System.Xml.XmlQualifiedName.Empty });
			var serializer = new XmlSerializer(typeof(SESetup));
			// With no XML declaration, the result is a bare element string.
			var settings = new System.Xml.XmlWriterSettings {
				Indent = indent,
				OmitXmlDeclaration = true,
			};
			using (var sw = new StringWriter()) {
				using (var writer = XmlWriter.Create(sw, settings)) {
					serializer.Serialize(writer, this, xmlns);
					return sw.ToString();
				}
			}
		}

		/// <summary>
		/// Throws when the text does not fit SESetup. Empty upload lists are turned into null
		/// before the setup is returned.
		/// </summary>
		public static SESetup Deserialize(string xml)
		{
			var serializer = new XmlSerializer(typeof(SESetup));
			using (var xmlTr = new StringReader(xml)) {
				var setup = (SESetup)serializer.Deserialize(xmlTr);
				if (setup.UploadOrder != null)
					setup.UploadOrder.Normalize();
				return setup;
			}
		}

		/// <summary>
		/// Returns null both when no UploadOrder element exists and when all four of its lists are
		/// empty or absent.
		/// </summary>
		internal static UploadOrderSetup GetUploadSetup(string xml)
		{
			UploadOrderSetup uos = Deserialize(xml).UploadOrder;
			if (uos != null && !uos.MakesSense())
				uos = null;
			return uos;
		}

		/// <summary>
		/// Bit flags: Mobiles is android plus ios, Windows is Desktop plus WinRT plus WinUWP, and
		/// All combines all five single platforms.
		/// </summary>
		[Flags]
		public enum DevicePlatform
		{
			android = 0x01,
			ios = 0x02,
			Desktop = 0x04,
			WinRT = 0x08,
			WinUWP = 0x10,

			Mobiles = 0x03,
			Windows = 0x1C,
			
			All = 0x1F
		}

		/// <summary>
		/// Returns null when, after clamping, every value still equals its default, so callers can
		/// treat null as no advanced setup.
		/// </summary>
		internal static SEAdvancedSetup GetThisMachineSetup(string xml, bool isHighEndDevice, bool isSlowConnection)
		{
			SESetup setup = Deserialize(xml);

			SEAdvancedSetup aset = new SEAdvancedSetup();

			// Matching uses the android bit alone, so a setup whose Platform lacks 0x01 is never
			// chosen here.
			DevicePlatform platform = DevicePlatform.android;

			SyncDownloaderSetup dsetup = setup.FindApplicableSetupFor(platform, isHighEndDevice);
			#region setup slow connection defaults

			if (isSlowConnection) {
				if (setup.OnSlowConnection != null) {
					aset.OmitRemoteDrivesDownloadSync = setup.OnSlowConnection.OmitRemoteDrivesDownloadSync;
					aset.MaxAttachmentSize = setup.OnSlowConnection.MaxAttachmentSize;
				}
				// The matching downloader setup's slow-connection values override the global
				// OnSlowConnection ones when they differ from the defaults. Its OnSlowConnection
				// is created by the constructor, but XML can still set it to null.
				if (dsetup != null && dsetup.OnSlowConnection != null) {
					// Only a true flag overrides the global value; a false one leaves it. A
					// negative size means unset and keeps the global limit.
					if (dsetup.OnSlowConnection.OmitRemoteDrivesDownloadSync)
						aset.OmitRemoteDrivesDownloadSync = true;
					if (dsetup.OnSlowConnection.MaxAttachmentSize >= 0)
						aset.MaxAttachmentSize = dsetup.OnSlowConnection.MaxAttachmentSize;
				}
			}

			#endregion
			if (dsetup != null) {
				// Without a matching setup these stay 0 or false, which Normalize and MakesSense
				// treat as defaults.
				aset.NoIncSyncVersionNumberSorting = dsetup.NoIncSyncVersionNumberSorting;
				aset.NoInterruptedEntitySync       = dsetup.NoInterruptedEntitySync;
				aset.NumDownloadThreads            = dsetup.NumDownloadThreads;

				aset.DownloadCacheSize             = dsetup.DownloadCacheSize;
				aset.DownloadPageSize              = dsetup.DownloadPageSize;

				// The list object is shared, so Normalize below edits the freshly deserialized
				// list in place.
				aset.Entities                      = dsetup.Entities;
			}

			aset.Normalize();

			if (!aset.MakesSense())
				return null;
			return aset;
		}

		/// <summary>
		/// Considers only setups that include the platform bit and, on ordinary devices, are not
		/// high-end only. The first match is kept. A later one replaces it when it is high-end only
		/// on a high-end device, or when its Platform bits are a subset of the current one's.
		/// Example: All (0x1F) then Mobiles (0x03): 0x03 &amp; 0x1F is 0x03, so Mobiles wins; with
		/// two equal platforms, the later one wins.
		/// </summary>
		SyncDownloaderSetup FindApplicableSetupFor(DevicePlatform platform, bool isHighEndDevice)
		{
			SyncDownloaderSetup applicable = null;
			foreach (var setup in Setups) {
				if ((setup.Platform & platform) == 0) // the platform is not included
					continue;

				if (!isHighEndDevice && setup.OnlyHighEndDevices) // the setup is only aplicable to HighEndDevices, but we're not one
					continue;

				if (applicable == null) { // there's no other setups, so we can use this one
					applicable = setup;
					continue;
				}

				if (isHighEndDevice && applicable.OnlyHighEndDevices != setup.OnlyHighEndDevices)
					if (applicable.OnlyHighEndDevices) // our applicable is a HighEndDevices only setup, so go with that one
						continue;
					else
						applicable = setup;			   // our applicable is a general one, but we're a high end device, so use this one

				// After the switch to a high-end candidate above, this subset test compares the
				// setup with itself and changes nothing.
				if ((setup.Platform & applicable.Platform) == setup.Platform)
					applicable = setup;
			}

			return applicable;
		}

		public struct EntityDownloadSetup
		{
			[XmlAttribute(AttributeName = "Name")]
			public string EntityName;
			[XmlAttribute, DefaultValue(0)]
			public int DownloadPageSize;
			[XmlAttribute, DefaultValue(false)]
			public bool HasPriority;

			/// <summary>
			/// A named entry counts only if it asks for priority or a positive page size; Normalize
			/// drops the rest.
			/// </summary>
			public bool MakesSense => !string.IsNullOrEmpty(EntityName) && (HasPriority || DownloadPageSize > 0);
		}

		public class UploadOrderSetup
		{
			[XmlArrayItem("Entity")]
			public List<string> FirstEntities;
			[XmlArrayItem("Entity")]
			public List<string> Sequence;
			public List<Relation> Relations;
			[XmlArrayItem("Entity")]
			public List<string> LastEntities;

			/// <summary>
			/// Entity must end up ahead of the entity named in Before.
			/// </summary>
			public struct Relation
			{
				[XmlAttribute]
				public string Entity { get; set; }
				[XmlAttribute]
				public string Before { get; set; }
			}

			public bool MakesSense()
			{
				return (FirstEntities != null && FirstEntities.Count > 0) || (Sequence != null && Sequence.Count > 0) || (Relations != null && Relations.Count > 0) || (LastEntities != null && LastEntities.Count > 0);
			}

			/// <summary>
			/// Empty lists become null, so each Sort pass only needs a null test.
			/// </summary>
			public void Normalize()
			{
				if (FirstEntities != null && FirstEntities.Count == 0)
					FirstEntities = null;
				if (Sequence != null && Sequence.Count == 0)
					Sequence = null;
				if (LastEntities != null && LastEntities.Count == 0)
					LastEntities = null;
				if (Relations != null && Relations.Count == 0)
					Relations = null;
			}

			/// <summary>
			/// Rearranges order in place; names not found in it are ignored in every pass. Later
			/// passes can move entities placed by earlier ones, and found LastEntities always end
			/// at the tail.
			/// </summary>
			public void Sort(List<MetaEntity> order)
			{
				if (FirstEntities != null) {
					// Walking backwards and moving each entity to index 0 leaves the first
					// entities in list order. For A, B: B moves first, then A, giving A, B.
					for (int i = FirstEntities.Count - 1; i >= 0; i--) {
						MoveToTheStart(order, FirstEntities[i]);
					}
				}
				if (Sequence != null) {
					// Checks each consecutive pair of names that are found in order. If the
					// earlier one sits after the later, the later is moved just behind it.
					// Example: order [B, A] with sequence A, B gives li 1 and mi 0. Removing B
					// shifts A to 0, and inserting at 1 yields [A, B].
					MetaEntity last = null;
					var newLast = default(MetaEntity);
					foreach (var name in Sequence) {
						var m = order.Find(e => e.Name == name);
						if (m == null)
							continue;
						if (last == null) {
							last = m;
							continue;
						}

						newLast = m;

						int li = order.IndexOf(last);
						int mi = order.IndexOf(newLast);
						if (li > mi) {
							order.Remove(newLast);
							// Removing newLast first shifts last down by one, so index li lands
							// right after last.
							order.Insert(li, newLast);
						}
						last = newLast;
					}
				}
				if (Relations != null) {
					// Runs whole passes, at most Relations.Count of them, because one move can
					// break a relation that an earlier move satisfied.
					for (int i = 0; i < Relations.Count; i++) {
						// Set when this pass moved an entity; a pass with no move ends the loop.
						bool allOk = false;
						foreach (var r in Relations) {
							var m = order.Find(e => e.Name == r.Entity);
							var m2 = order.Find(e => e.Name == r.Before);
							if (m == null || m2 == null) // one of the entity isn't even on the order, we ignore them
								continue;
							int mi = order.IndexOf(m);
							int mi2 = order.IndexOf(m2);
							if (mi > mi2) {
								//we have to move it
								order.Remove(m2);
								// m2 sat before m, so after its removal m is at mi - 1, and
								// inserting at mi places m2 directly after m.
								order.Insert(mi, m2);
								allOk = true;
							}
						}
						if (!allOk)
							break;
					}
				}
				if (LastEntities != null) {
					// Each entity is appended in list order, so the tail matches the order of
					// LastEntities.
					foreach (var name in LastEntities) {
						MoveToTheEnd(order, name);
					}
				}
			}

			internal static void MoveToTheStart(List<MetaEntity> order, string entityName)
			{
				MetaEntity m = order.Find(e => e.Name == entityName);
				if (m != null) {
					order.Remove(m);
					order.Insert(0, m);
				}
			}
			internal static void MoveToTheEnd(List<MetaEntity> order, string entityName)
			{
				MetaEntity m = order.Find(e => e.Name == entityName);
				if (m != null) {
					order.Remove(m);
					order.Add(m);
				}
			}
		}

		#region internal

		/// <summary>
		/// Merged per-device downloader values. 0 or false mean the default, and a
		/// MaxAttachmentSize of -1 means unset.
		/// </summary>
		internal class SEAdvancedSetup
		{
			public bool NoIncSyncVersionNumberSorting { get; set; }

			public bool NoInterruptedEntitySync { get; set; }

			public int NumDownloadThreads { get; set; }

			public bool OmitRemoteDrivesDownloadSync { get; set; }

			public int MaxAttachmentSize { get; set; }

			public int DownloadCacheSize { get; set; }

			public int DownloadPageSize;

			public List<EntityDownloadSetup> Entities;

			public SEAdvancedSetup()
			{
				MaxAttachmentSize = -1;
			}

			public override string ToString()
			{
				StringBuilder ret = new StringBuilder();

				// A count of 3 equals the default thread count and is not listed, like 0.
				if (NumDownloadThreads != 0 && NumDownloadThreads != 3)
					ret.Append("NumThreads=").Append(NumDownloadThreads).AppendLine();
				if (MaxAttachmentSize >= 0)
					ret.Append("MaxAttachmentSize=").Append(MaxAttachmentSize).AppendLine();
				if (NoIncSyncVersionNumberSorting)
					ret.AppendLine("NoIncSyncVersionNumberSorting=true");
				if (NoInterruptedEntitySync)
					ret.AppendLine("NoInterruptedEntitySync=true");
				if (OmitRemoteDrivesDownloadSync)
					ret.AppendLine("OmitRemoteDrivesDownloadSync=true");
				if (DownloadCacheSize != 0)
					ret.Append("DownloadCacheSize=").Append(DownloadCacheSize).AppendLine();
				if (DownloadPageSize != 0)
					ret.Append("DownloadPageSize=").Append(DownloadPageSize).AppendLine();
				if (Entities != null && Entities.Count > 0) {
					ret.Append("Entities: ");
					foreach (var ent in Entities) {
						if (!ent.MakesSense)
							continue;
						// Each entry prints as Name[page=200,priority] followed by a space.
						ret.Append(ent.EntityName).Append('[');
						if (ent.DownloadPageSize > 0) {
							ret.Append("page=").Append(ent.DownloadPageSize);
							if (ent.HasPriority)
								ret.Append(',');
						}
						if (ent.HasPriority) {
							ret.Append("priority");
						}
						ret.Append("] ");
					}
					ret.AppendLine();
				}

				return ret.ToString();
			}

			public bool MakesSense()
			{
				// Any non-default value makes the setup worth applying; as in ToString, a thread
				// count of 3 counts as default.
				if (NumDownloadThreads != 0 && NumDownloadThreads != 3 ||
					MaxAttachmentSize >= 0 ||
					OmitRemoteDrivesDownloadSync ||
					NoIncSyncVersionNumberSorting ||
					NoInterruptedEntitySync ||
					DownloadPageSize != 0 ||
					DownloadCacheSize != 0)
					return true;
				if (Entities != null) {
					foreach (var esetup in Entities) {
						if (esetup.MakesSense)
							return true;
					}
				}
				return false;
			}

			const int MaxDownloadCacheSize = 1000;

			public void Normalize()
			{
				// Nonzero values are clamped: threads to 2..10, cache size to 10..1000 and page
				// size to 100..5000. 0 stays as the default.
				if (NumDownloadThreads != 0) {
					if (NumDownloadThreads < 2)
						NumDownloadThreads = 2;
					else if (NumDownloadThreads > 10)
						NumDownloadThreads = 10;
				}

				if (DownloadCacheSize != 0) {
					if (DownloadCacheSize < 10)
						DownloadCacheSize = 10;
					else if (DownloadCacheSize > MaxDownloadCacheSize)
						DownloadCacheSize = MaxDownloadCacheSize;
				}

				if (DownloadPageSize != 0) {
					if (DownloadPageSize < 100)
						DownloadPageSize = 100;
					else if (DownloadPageSize > 5000)
						DownloadPageSize = 5000;
				}

				if (Entities != null) {
					int nPriority = 0;
					// Priority entries are capped at one fewer than the thread count, or at 2 when
					// the count is 0. The cap uses the already clamped count, so 1 thread becomes
					// 2 and allows 1 priority entry.
					int max = NumDownloadThreads > 0 ? NumDownloadThreads - 1 : 2;

					// Walking backwards keeps RemoveAt safe and lets priority survive on the last
					// entries. With max 2 and priority on A, B and C, C and B keep it and A loses
					// it.
					for (int i = Entities.Count - 1; i >= 0; i--) {
						bool modified = false;
						var esetup = Entities[i];
						if (esetup.DownloadPageSize != 0) {
							if (esetup.DownloadPageSize < 100) {
								esetup.DownloadPageSize = 100;
								modified = true;
							} else if (esetup.DownloadPageSize > 5000) {
								esetup.DownloadPageSize = 5000;
								modified = true;
							}
						}
						if (esetup.HasPriority) {
							if (nPriority++ >= max) {
								esetup.HasPriority = false;
								modified = true;
							}
						}
						// esetup is a copy of the struct, so changes must be written back.
						if (modified)
							Entities[i] = esetup;
						// An entry left with neither priority nor a page size is removed; for
						// example, A above goes if it had no page size.
						if (!esetup.MakesSense)
							Entities.RemoveAt(i);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// DefaultValue lets the serializer omit the attributes when they are false and -1.
		/// </summary>
		public class SlowConnectionSetup
		{
			[XmlAttribute, DefaultValue(false)]
			public bool OmitRemoteDrivesDownloadSync { get; set; }

			[XmlAttribute, DefaultValue(-1)]
			public int MaxAttachmentSize { get; set; }

			public SlowConnectionSetup()
			{
				MaxAttachmentSize = -1;
			}
		}

		/// <summary>
		/// Platform defaults to All, so a setup without a Platform attribute matches every device.
		/// </summary>
		public class SyncDownloaderSetup
		{
			[XmlAttribute]
			public DevicePlatform Platform { get; set; }

			[XmlAttribute, DefaultValue(0)]
			public int NumDownloadThreads { get; set; }

			[XmlAttribute, DefaultValue(0)]
			public int DownloadPageSize;

			[XmlAttribute, DefaultValue(false)]
			public bool NoIncSyncVersionNumberSorting { get; set; }

			[XmlAttribute, DefaultValue(false)]
			public bool NoInterruptedEntitySync { get; set; }

			[XmlAttribute, DefaultValue(false)]
			public bool OnlyHighEndDevices { get; set; }

			[XmlAttribute, DefaultValue(0)]
			public int DownloadCacheSize { get; set; }

			public SlowConnectionSetup OnSlowConnection;

			[XmlArrayItem("Entity")]
			public List<EntityDownloadSetup> Entities;

			public SyncDownloaderSetup()
			{
				Platform = DevicePlatform.All;
				Entities = new List<EntityDownloadSetup>();
				OnSlowConnection = new SlowConnectionSetup();
			}
		}
	}
}

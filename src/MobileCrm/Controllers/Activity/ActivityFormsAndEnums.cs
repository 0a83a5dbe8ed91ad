namespace MobileCrm.Controllers.Activity
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using MobileCrm.Data;
    using MobileCrm.Model;
    using MobileCrm.UI;
    using Renvaren.UI;

    /// <summary>
    /// Root element is &lt;template&gt;. Its children &lt;text&gt; and &lt;slugs&gt; may appear in
    /// any number and order.
    /// </summary>
    [XmlRoot("template")]
    public class EmailTemplate
    {
        /// <summary>
        /// Items are kept in document order. A &lt;text&gt; element becomes a string and a
        /// &lt;slugs&gt; element becomes a Slugs, so readers must type-test each item. For example,
        /// &lt;text&gt;Hi &lt;/text&gt;&lt;slugs&gt;…&lt;/slugs&gt; gives ["Hi ", Slugs].
        /// </summary>
        [XmlElement("text", typeof(string))]
        [XmlElement("slugs", typeof(Slugs))]
        public List<object> Parts { get; set; }
    }

    /// <summary>
    /// One &lt;slugs&gt; element: a list of &lt;slug&gt; entries plus one &lt;default&gt; text.
    /// </summary>
    public class Slugs
    {
        [XmlElement("slug")]
        public List<Slug> Items { get; set; }
        [XmlElement("default")]
        public string Default { get; set; }
    }

    /// <summary>
    /// One placeholder, given as an entity name and an attribute name.
    /// </summary>
    public class Slug
    {
        [XmlElement("entity")]
        public string Entity { get; set; }
        [XmlElement("attribute")]
        public string Attribute { get; set; }
    }

    public class PhoneCallForm : ActivityForm<PhoneCall>
    {
        /// <summary>
        /// Held from Load until Save. Null means Save leaves statuscode as the entity has it.
        /// </summary>
        private PhoneCallStatus? _CompletionStatus;

        /// <summary>
        /// Only start, end and owner are always required. Direction, status, phone number and
        /// regarding are each left out when null or empty.
        /// </summary>
        public static void ShowNewDialog(IReference regarding, DateTime start, DateTime end, bool? isOutgoing, PhoneCallStatus? statusCode, string phoneNumber, IForm owner)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters[ScheduledStartField] = start;
            parameters[ScheduledEndField] = end;
            // Partial minutes round up. For 09:00 to 09:20:10 the span is 20.17 minutes, which
            // gives 21. Equal times give 0. An end before the start gives a negative value, so 1.5
            // minutes backwards becomes -1.
            parameters["actualdurationminutes"] = (int)Math.Ceiling((end - start).TotalMinutes);

            if (isOutgoing.HasValue)
                parameters["directioncode"] = isOutgoing.Value;

            if (statusCode.HasValue)
                parameters["statuscode"] = statusCode.Value;

            if (!string.IsNullOrEmpty(phoneNumber))
                parameters["phonenumber"] = phoneNumber;

            // The JSON is built from the dictionary as it stands at this point. It holds start,
            // end and duration, plus direction, status and phone only when they were given. It
            // never holds iFrameOptions itself, because the right side is evaluated before the key
            // is added. Any new parameter must be set above this line to appear in the JSON.
            parameters["iFrameOptions"] = Json.Stringify(parameters);

            Relationship relationship = null;
            // Without a regarding record, no relationship is passed to the new dialog.
            if (regarding != null)
                relationship = new Relationship("regardingobjectid") { Target = regarding };

            FormManager.Instance.ShowNewDialogAsync("phonecall", owner, relationship, parameters, null, null, null);
        }

        /// <summary>
        /// Status derived from the call direction.
        /// </summary>
        protected override int ConvertStatusCode
        {
            get
            {
                // An outgoing call (direction true) converts to Made (2). Anything else converts
                // to Received (4).
                if (Entity.TryGetValue<bool>("directioncode"))
                    return (int)PhoneCallStatus.Made;
                else
                    return (int)PhoneCallStatus.Received;
            }
        }

        /// <summary>
        /// New records are seeded with defaults before base.Load so the base sees them. The
        /// statuscode option is only remembered here and is written in Save.
        /// </summary>
        protected override void Load(Dictionary<string, object> options)
        {
            if (Entity.IsNew)
            {
                object value;
                // A stored null start counts the same as a missing one.
                if (!Entity.TryGetValue(ScheduledStartField, out value) || value == null)
                {
                    // Uses the caller's option if there is one, otherwise one hour after NowHour.
                    // If NowHour is 14:00, the start becomes 15:00.
                    value = GetOption<DateTime>(options, ScheduledStartField, NowHour.AddHours(1));
                    Entity.TrySetValue(ScheduledStartField, value);
                }
                if (!Entity.TryGetValue(ScheduledEndField, out var ose) || ose == null)
                {
                    // Falls back to value, which by now holds the start: either the stored one or
                    // the default just set above. A new call with no end therefore starts and ends
                    // at the same instant. This block must stay after the start block, or value
                    // may still be empty.
                    ose = GetOption<object>(options, ScheduledEndField, value);
                    Entity.TrySetValue(ScheduledEndField, ose);
                }
                // For a new record, direction and duration are initialised before base.Load. For
                // an existing record, the same fields are handled after it, below.
                InitProperty(options, "actualdurationminutes", false);
                InitProperty(options, "directioncode", false);

                // The current user is added as sender only when the list exists and is empty. An
                // existing sender is kept, and a null list is left as it is.
                var from = Entity.TryGetValue<System.Collections.Generic.IList<IReference>>("from");
                if (from != null && from.Count == 0)
                    from.Add(Metadata.SystemUserId);

                EmailForm.AddRecipientFromOptions(Entity, options);
            }

            base.Load(options);

            // For existing records the options are applied only once base.Load has run.
            if (!Entity.IsNew)
            {
                InitProperty(options, ScheduledStartField, false);
                InitProperty(options, ScheduledEndField, false);
                InitProperty(options, "actualdurationminutes", false);
                InitProperty(options, "directioncode", false);
            }

            // A null options dictionary is allowed here. The cast goes through int, so the option
            // must be a boxed int or an int-based enum such as the PhoneCallStatus that
            // ShowNewDialog stores. A long, string or other boxed type throws
            // InvalidCastException.
            if (options != null && options.TryGetValue("statuscode", out var arg))
                _CompletionStatus = (PhoneCallStatus)(int)arg;
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            // Only reacts after loading, so values set while the form loads do not trigger the
            // copy.
            if (IsLoaded && item.Name == ScheduledEndField)
            {
                // If any view shows a start field, the user edits the start there and it is left
                // alone. Only when no view shows it does the start follow the end.
                foreach (var view in DetailViews)
                    if (view[ScheduledStartField] != null)
                        return;

                Entity.TrySetValue(ScheduledStartField, Entity.ScheduledEnd);
            }
        }

        /// <summary>
        /// Saves the record, first writing any status taken from the load options.
        /// </summary>
        protected override void Save(Action continueWith)
        {
            // Applied only now, right before the base save, so the chosen status is written with
            // the record. It also overrides any status edited on the form since Load.
            if (_CompletionStatus != null)
                Entity.TrySetValue("statuscode", _CompletionStatus.Value);
            base.Save(continueWith);
        }
    }

    /// <summary>
    /// Task form that defaults the schedule and duration of new tasks.
    /// </summary>
    public class TaskForm : ActivityForm<MobileCrm.Model.Task>
    {
        protected override void Load(Dictionary<string, object> options)
        {
            if (Entity.IsNew)
            {
                // Defaults are applied only when no start is set. If a start already exists, the
                // end and duration are left untouched.
                if (!Entity.ScheduledStart.HasValue)
                {
                    // With no option, the start is one hour after NowHour, e.g. 15:00 when NowHour
                    // is 14:00. The end is set to the same instant.
                    var start = GetOption<DateTime>(options, ScheduledStartField, NowHour.AddHours(1));
                    Entity.ScheduledStart = start;
                    Entity.ScheduledEnd = start;

                    // The duration is set to 30 even though start and end are equal here, so it
                    // does not match end minus start.
                    Entity.TrySetValue("actualdurationminutes", 30);
                }
            }

            base.Load(options);
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            if (IsLoaded && item.Name == ScheduledEndField)
            {
                // Only the first detail view is consulted, so at least one view must exist when
                // this runs; an empty collection throws here.
                var view = DetailViews[0];
                // With no start field on that view, the start mirrors the new end.
                if (view[ScheduledStartField] == null)
                    Entity.ScheduledStart = Entity.ScheduledEnd;
            }
        }
    }
}

namespace MobileCrm
{
    public enum ApplicationAutoSyncMode
    {
        /// <summary>
        /// The values are implicit (0 to 3). Never is 0 and so is the default, and inserting a
        /// member shifts every one after it.
        /// </summary>
        Never,
        OnStart,
        OnChange,
        /// <summary>
        /// The value 3 equals OnStart (1) | OnChange (2) in number, but the enum is not marked
        /// Flags and the values are plain sequential ones.
        /// </summary>
        OnStartAndChange,
        AutomaticSyncUpload = OnChange,
        AutomaticSync = OnStartAndChange
    }

    public enum ApplicationDensity
    {
        /// <summary>
        /// The values are explicit, so code can cast them to int and scale against Medium. High is
        /// 240 / 160 = 1.5 times Medium, and ExtraExtraExtraHigh is 640 / 160 = 4 times.
        /// </summary>
        Low = 120,
        Medium = 160,
        High = 240,
        ExtraHigh = 320,
        ExtraExtraHigh = 480,
        ExtraExtraExtraHigh = 640
    }

    public enum ApplicationGoingOnlineMode
    {
        /// <summary>
        /// NoAction is 0, so an unset value means no action.
        /// </summary>
        NoAction,
        AskUserToSync,
        WarnUserMustSync,
        ForceSync
    }

    public enum ApplicationOnlineMode
    {
        /// <summary>
        /// Always is 0, so a zero-initialised setting reads as Always.
        /// </summary>
        Always,
        WifiOnly,
        Manual,
        Never,
    }

    /// <summary>
    /// Enumerates the ways how will distances and lengths be displayed in extensions
    /// </summary>
    public enum DistanceUnits
    {
        /// <summary>
        /// Units will be converted to the users locale
        /// </summary>
        Automatic = 0,
        /// <summary>
        /// Units will be displayed in a metric system
        /// </summary>
        Metric = 1,
        /// <summary>
        /// Units will be displayed in an imperial system
        /// </summary>
        Imperial = 2
    }

    /// <summary>
    /// Enumerates the ways of how client will execute http calls (version that supports it)
    /// </summary>
    public enum HttpStackMode
    {
        /// <summary>
        /// Use the native http stack.
        /// </summary>
        Native,
        /// <summary>
        /// Uses the .NET http stack.
        /// </summary>
        DotNet
    }

    /// <summary>
    /// Enumerates the ways of using the MSAL sign in process.
    /// </summary>
    public enum MSALMode
    {
        /// <summary>
        /// Off is 0 and so is the default. The values are implicit and depend on declaration order.
        /// </summary>
        Off, //MSAL Is off.
        NoPrompt, //MSAL Is on, WebView is used, force_sign_in prompt is used.
        Select, //MSAL Is on, WebView is used, login_select prompt is used.
        NoPromptWithBroker, //MSAL Is on, Broker to be used, force_sign_in prompt is used.
        SelectWithBroker//MSAL Is on, Broker to be used, login_select prompt is used.
    }
}

namespace MobileCrm.Controllers
{
    /// <summary>
    /// A struct, so it is copied on assignment. Changing a field on a copy taken from a list or
    /// array does not change the stored item.
    /// </summary>
    internal struct MergeConfigItem
    {
        internal const int StrategyDeviceWins = 2;
        internal const int StrategyServerWins = 1;
        /// <summary>
        /// Zero is also what a default or new MergeConfigItem holds, so an item whose Strategy was
        /// never set uses StrategyDefault. Its IsHidden and IsReadonly flags are then false.
        /// </summary>
        internal const int StrategyDefault = 0;

        internal string PropertyName;
        internal bool IsHidden;
        internal bool IsReadonly;
        internal int Strategy;
    }

    public enum SpecialIFrameType
    {
        /// <summary>
        /// None is 0 and is what an unset value reads as.
        /// </summary>
        None = 0,
        UIReplacement = 1,
        HomeReplacement = 2,
        GlobalHiddenIFrame = 3
    }
}

namespace MobileCrm.Controllers.Sales
{
    /// <summary>
    /// Parent entities that list of children has to implement this interface.
    /// </summary>
    public interface IChildEntityList
    {
        /// <summary>
        /// Creates a repository for child entities
        /// </summary>
        MobileCrm.Data.DynamicRepository LoadChildrenRepository();
    }
}

namespace MobileCrm.Controllers.Wizard
{
    /// <summary>
    /// Result of <see cref="SelectUserDialog"/>.
    /// </summary>
    public enum FirstLaunchDialogResult
    {
        /// <summary>
        /// User is internal, and program will open <see cref="ChangeConnectionWizard"/> form.
        /// </summary>
        InternalUser,
        /// <summary>
        /// User is external, and program will open <see cref="RegisterAsPartnerWizard"/> form.
        /// </summary>
        ExternalUser,
        /// <summary>
        /// User create new account, and program will open <see cref="CreateOnlineAccountWizard"/> form.
        /// </summary>
        SignUp,
        /// <summary>
        /// User decide to skip setup, and program will open <see cref="PresentationWizard"/> form.
        /// </summary>
        SkipAndUseDemoData
    }
}

namespace MobileCrm.Features
{
    /// <summary>
    /// NoCache is 0, so HasFlag(NoCache) is true for every value. Test it with == instead.
    /// </summary>
    [System.Flags]
    enum FeatureFlagsCachingPolicy
    {
        NoCache = 0,
        OncePerDay = 1,
        AlwaysServer = 2
    }
}

namespace MobileCrm.Logging
{
    public enum LogFileType
    {
        /// <summary>
        /// NotALogFile is 0 and is what an unset value reads as.
        /// </summary>
        NotALogFile = 0,
        ActiveLogFile = 1,
        ArchivedLogFile = 2,
    }
}

namespace MobileCrm.Model
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using MobileCrm.Data;

    // AccountState
    /// <summary>
    /// Name: AccountStateCode\([^\)]+\), ID: ([0-9]+) 
    /// </summary>
    public enum AccountState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Inactive, ID: 1
        /// </summary>
        Inactive = 1,
    }

    // AccountStatus
    /// <summary>
    /// Name: AccountStatusCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum AccountStatus
    {
        /// <summary>
        /// Name: Active, ID: 1
        /// </summary>
        Active = 1, 
        /// <summary>
        /// Name: Inactive, ID: 2
        /// </summary>
        Inactive = 2, 
    }

    // ActivityPartyParticipationTypeMask
    /// <summary>
    /// Name: ParticipationTypeMask\([^\)]+\), ID: (-?[0-9]+)
    /// </summary>
    public enum ActivityPartyParticipationTypeMask
    {
        /// <summary>
        /// Empty (-1) stands for no value, which no real code uses. Despite the name, the values
        /// run 1 to 11 in sequence and are not bits. ToRecipient | CCRecipient gives 3, which is
        /// CCRecipient, so members must not be combined with |.
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: Sender, ID: 1
        /// </summary>
        Sender = 1, 
        /// <summary>
        /// Name: ToRecipient, ID: 2
        /// </summary>
        ToRecipient = 2, 
        /// <summary>
        /// Name: CCRecipient, ID: 3
        /// </summary>
        CCRecipient = 3, 
        /// <summary>
        /// Name: BCCRecipient, ID: 4
        /// </summary>
        BCCRecipient = 4, 
        /// <summary>
        /// Name: RequiredAttendee, ID: 5
        /// </summary>
        RequiredAttendee = 5, 
        /// <summary>
        /// Name: OptionalAttendee, ID: 6
        /// </summary>
        OptionalAttendee = 6, 
        /// <summary>
        /// Name: Organizer, ID: 7
        /// </summary>
        Organizer = 7, 
        /// <summary>
        /// Name: Regarding, ID: 8
        /// </summary>
        Regarding = 8, 
        /// <summary>
        /// Name: Owner, ID: 9
        /// </summary>
        Owner = 9, 
        /// <summary>
        /// Name: Resource, ID: 10
        /// </summary>
        Resource = 10, 
        /// <summary>
        /// Name: Customer, ID: 11
        /// </summary>
        Customer = 11, 
    }

    // AppointmentPriority
    public enum AppointmentPriority
    {
        /// <summary>
        /// Name: Low, ID: 0
        /// </summary>
        Low = 0,
        /// <summary>
        /// Name: Normal, ID: 1
        /// </summary>
        Normal = 1,
        /// <summary>
        /// Name: High, ID: 2
        /// </summary>
        High = 2,
    }

    // AppointmentState
    public enum AppointmentState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Open = 0,
        /// <summary>
        /// Name: Completed, ID: 1
        /// </summary>
        Completed = 1,
        /// <summary>
        /// Name: Canceled, ID: 2
        /// </summary>
        Canceled = 2,
        /// <summary>
        /// Name: Scheduled, ID: 3
        /// </summary>
        Scheduled = 3,
    }

    // AppointmentStatus
    public enum AppointmentStatus
    {
        /// <summary>
        /// Name: Free (5), ID: 1
        /// </summary>
        Free = 1,
        /// <summary>
        /// Name: Tentative (6), ID: 2
        /// </summary>
        Tentative = 2,
        /// <summary>
        /// Name: Completed (7), ID: 3
        /// </summary>
        Completed = 3,
        /// <summary>
        /// Name: Canceled (8), ID: 4
        /// </summary>
        Canceled = 4,
        /// <summary>
        /// Name: Busy (9), ID: 5
        /// </summary>
        Busy = 5,
        /// <summary>
        /// Name: OutOfOffice (10), ID: 6
        /// </summary>
        OutOfOffice = 6,
    }

    // ContactState
    /// <summary>
    /// Name: ContactStateCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum ContactState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Inactive, ID: 1
        /// </summary>
        Inactive = 1,
    }

    // ContactStatus
    /// <summary>
    /// Name: ContactStatusCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum ContactStatus
    {
        /// <summary>
        /// Name: Active, ID: 1
        /// </summary>
        Active = 1, 
        /// <summary>
        /// Name: Inactive, ID: 2
        /// </summary>
        Inactive = 2, 
    }

    // DiscountStatus
    public enum DiscountStatus
    {
        /// <summary>
        /// Empty (-1) is the only member, so any other stored value shows as a bare number.
        /// </summary>
        Empty = -1,
    }

    // DiscountTypeStatus
    /// <summary>
    /// Name: DiscountType\(.*?Status=(Active|Inactive).*\), ID: ([0-9]+)
    /// </summary>
    public enum DiscountTypeState
    {
        /// <summary>
        /// Name: Active, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Inactive, ID: 1
        /// </summary>
        Inactive = 1,
    }

    // DiscountTypeStatus
    /// <summary>
    /// Name: DiscountType\(.*?StatusCode=(Active|Inactive).*\), ID: ([0-9]+)
    /// </summary>
    public enum DiscountTypeStatus
    {
        /// <summary>
        /// Name: Active, ID: 100001
        /// </summary>
        Active = 100001,
        /// <summary>
        /// Name: Inactive, ID: 100002
        /// </summary>
        Inactive = 100002,
    }

    // email action
    /// <summary>
    /// Name: EmailAction\(Name: ([^\,]+), Id: ([0-9]+)\)
    /// </summary>
    public enum EmailAction
    {
        /// <summary>
        /// The values are implicit, with None as 0 and the default.
        /// </summary>
        None,
        Reply,
        ReplyAll,
        Forward
    }

    // EmailPriority
    public enum EmailPriority
    {
        /// <summary>
        /// Name: Low, ID: 0
        /// </summary>
        Low = 0,
        /// <summary>
        /// Name: Normal, ID: 1
        /// </summary>
        Normal = 1,
        /// <summary>
        /// Name: High, ID: 2
        /// </summary>
        High = 2,
    }

    // EmailState
    public enum EmailState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Open = 0,
        /// <summary>
        /// Name: Completed, ID: 1
        /// </summary>
        Completed = 1,
        /// <summary>
        /// Name: Canceled, ID: 2
        /// </summary>
        Canceled = 2,
    }

    // EmailStatus
    public enum EmailStatus
    {
        /// <summary>
        /// Name: Draft (9), ID: 1
        /// </summary>
        Draft = 1,
        /// <summary>
        /// Name: Completed (10), ID: 2
        /// </summary>
        Completed = 2,
        /// <summary>
        /// Name: Sent (11), ID: 3
        /// </summary>
        Sent = 3,
        /// <summary>
        /// Name: Received (12), ID: 4
        /// </summary>
        Received = 4,
        /// <summary>
        /// Name: Canceled (13), ID: 5
        /// </summary>
        Canceled = 5,
        /// <summary>
        /// Name: PendingSend (14), ID: 6
        /// </summary>
        PendingSend = 6,
        /// <summary>
        /// Name: Sending (15), ID: 7
        /// </summary>
        Sending = 7,
        /// <summary>
        /// Name: Failed (16), ID: 8
        /// </summary>
        Failed = 8,
    }

    /// <summary>
    /// Interface implemented by email form for scripting.
    /// </summary>
    public interface IEmailEntity
    {
        /// <summary>
        /// Activity attachments.
        /// </summary>
        MobileCrm.Data.DynamicEntityCollection Attachments { get; }
        /// <summary>
        /// Determines whether the activity was sent, received or was created only locally.
        /// </summary>
        bool IsLocalEmailOnly { get; }
        /// <summary>
        /// Nullable, so there is a third state besides read and unread.
        /// </summary>
        bool? IsRead { get; set; }
    }

    /// <summary>
    /// Provides access to child entities via a collection.
    /// This interface is implemented for the parent entity.
    /// </summary>
    public interface IEntityWithChildren<TChild> where TChild : MobileCrm.Data.DynamicEntity
    {
        /// <summary>
        /// Child entities.
        /// This property is accessible with a separate license.
        /// </summary>
        MobileCrm.Data.DynamicEntityCollection<TChild> DetailCollection { [Renvaren.UI.JSBridgeInvoke(Renvaren.Common.LicenseProduct.ChildEntities)] get; }
    }

    /// <summary>
    /// Interface that has to be implemented on transaction detail item. It provides access to needed fields.
    /// This interface is for scripting purposes.
    /// </summary>
    [Obfuscation]
    public interface ISalesDetailEntity : IReference
    {
        /// <summary>
        /// Reference to a product.
        /// </summary>
        IReference ProductId { get; set; }
        /// <summary>
        /// Reference to unit of measure.
        /// </summary>
        IReference UoMId { get; set; }
        /// <summary>
        /// Reference to currency.
        /// </summary>
        IReference TransactionCurrencyId { get; set; }

        /// <summary>
        /// Quantity of item.
        /// </summary>
        decimal? Quantity { get; set; }
        /// <summary>
        /// Product price.
        /// </summary>
        decimal? PricePerUnit { get; set; }
        /// <summary>
        /// Precalculated total price.
        /// </summary>
        decimal? ExtendedAmount { get; set; }

        ProductPriceLevel ProductPriceLevel { get; set; }

        /// <summary>
        /// WARNING: Internal, this function should not be used by client side code except engine.
        /// Sets <see cref="ISalesDetailEntity.ProductPriceLevel"/> (must be executed before OnProductPriceLevelChanged).
        /// Needed by <see cref="Controllers.Sales.ProductDetailController"/>.
        /// </summary>
        void InternalSetProductPriceLevel(ProductPriceLevel value);
        /// <summary>
        /// Needed by <see cref="MobileCrm.Controllers.Sales.ProductDetailController"/>.
        /// </summary>
        List<ProductPriceLevel> PriceLevels { get; set; }

        /// <summary>
        /// Name of lookup field in table accessible by <see cref="ISalesEntity.DetailCollection"/> which points to parent sales/activity entity.
        /// Needed by <see cref="MobileCrm.Controllers.Sales.ProductDetailController"/>.
        /// </summary>
        string ParentLookupName { get; }

        /// <summary>
        /// Locks all subsequent events and <see cref="MobileCrm.Controllers.Sales.ProductDetailController"/> execution until <see cref="Data.DynamicEntity.PropertyChanging"/> is raised.
        /// Needed by <see cref="MobileCrm.Controllers.Sales.ProductDetailController"/>.
        /// It is recommended to override and declare the property as virtual.
        /// </summary>
        bool ChangeLock { get; set; }


        /// <summary>
        /// Raises the execution on <see cref="MobileCrm.Controllers.Sales.SalesDetailController.PropertyChanged"/>.
        /// Needed by <see cref="MobileCrm.Controllers.Sales.ProductDetailController"/>.
        /// </summary>
        void OnPropertyChanged(string propertyName);
    }

    /// <summary>
    /// This interface should be implemented on sales transaction parent. It provides access to needed fields.
    /// This interface is for scripting purposes.
    /// </summary>
    [Obfuscation]
    public interface ISalesEntity<TChild> : IEntityWithChildren<TChild> where TChild : MobileCrm.Data.DynamicEntity
    {
        /// <summary>
        /// Precalculated total price.
        /// </summary>
        decimal? TotalAmount { get; set; }
        /// <summary>
        /// This property should be declared virtual in inherited class.
        /// </summary>
        IReference PriceLevelId { get; }
        /// <summary>
        /// Offline and online modes are different in some calculations of price.
        /// </summary>
        bool IsOnline { get; set; }
        /// <summary>
        /// Current state in which sales entity is in. Editable is for example Quote in draft or opportunity in progress.
        /// </summary>
        bool IsEditable { get; }
        /// <summary>
        /// Returns property if exist.
        /// </summary>
        bool TryGetValue(string propertyName, out object value);
        /// <summary>
        /// Sets property if exist.
        /// </summary>
        bool TrySetValue(string propertyName, object value);
    }

    // IncidentCaseType
    public enum IncidentCaseType
    {
        /// <summary>
        /// Empty is -1 so it cannot collide with the real codes, which start at 1.
        /// default(IncidentCaseType) is still 0, which names no member.
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: Question, ID: 1
        /// </summary>
        Question = 1,
        /// <summary>
        /// Name: Problem, ID: 2
        /// </summary>
        Problem = 2,
        /// <summary>
        /// Name: Request, ID: 3
        /// </summary>
        Request = 3,
    }

    // IncidentCustomerSatisfaction
    public enum IncidentCustomerSatisfaction
    {
        /// <summary>
        /// The members below are declared from best to worst, but their values rise with
        /// satisfaction, from VeryDissatisfied 1 up to VerySatisfied 5. Compare by value, not by
        /// declaration order.
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: VerySatisfied (38), ID: 5
        /// </summary>
        VerySatisfied = 5,
        /// <summary>
        /// Name: Satisfied (39), ID: 4
        /// </summary>
        Satisfied = 4,
        /// <summary>
        /// Name: Neutral (40), ID: 3
        /// </summary>
        Neutral = 3,
        /// <summary>
        /// Name: Dissatisfied (41), ID: 2
        /// </summary>
        Dissatisfied = 2,
        /// <summary>
        /// Name: VeryDissatisfied (42), ID: 1
        /// </summary>
        VeryDissatisfied = 1,
    }

    // IncidentPriority
    public enum IncidentPriority
    {
        /// <summary>
        /// Name: High, ID: 1
        /// </summary>
        High = 1,
        /// <summary>
        /// Name: Normal, ID: 2
        /// </summary>
        Normal = 2,
        /// <summary>
        /// Name: Low, ID: 3
        /// </summary>
        Low = 3,
    }

    // IncidentState
    /// <summary>
    /// Name: IncidentStateCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum IncidentState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Resolved, ID: 1
        /// </summary>
        Resolved = 1,
        /// <summary>
        /// Name: Canceled, ID: 2
        /// </summary>
        Canceled = 2,
    }

    // IncidentStatus
    /// <summary>
    /// Name: IncidentStatusCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum IncidentStatus
    {
        /// <summary>
        /// Name: ProblemSolved, ID: 5
        /// </summary>
        ProblemSolved = 5, 
        /// <summary>
        /// Name: Canceled, ID: 6
        /// </summary>
        Canceled = 6, 
        /// <summary>
        /// Name: In Progress, ID: 1
        /// </summary>
        InProgress = 1, 
        /// <summary>
        /// Name: On Hold, ID: 2
        /// </summary>
        OnHold = 2, 
        /// <summary>
        /// Name: Waiting for Details, ID: 3
        /// </summary>
        WaitingForDetails = 3, 
        /// <summary>
        /// Name: Researching, ID: 4
        /// </summary>
        Researching = 4, 
    }

    // InvoiceState
    /// <summary>
    /// Name: InvoiceStateCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum InvoiceState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Closed, ID: 1
        /// </summary>
        Closed = 1,
        /// <summary>
        /// Name: Paid, ID: 2
        /// </summary>
        Paid = 2,
        /// <summary>
        /// Name: Canceled, ID: 3
        /// </summary>
        Canceled = 3,
    }

    // InvoiceStatus
    /// <summary>
    /// Name: InvoiceStatusCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum InvoiceStatus
    {
        /// <summary>
        /// Name: New, ID: 1
        /// </summary>
        New = 1, 
        /// <summary>
        /// Name: Partially Shipped, ID: 2
        /// </summary>
        PartiallyShipped = 2, 
        /// <summary>
        /// Name: Billed, ID: 4
        /// </summary>
        Billed = 4, 
        /// <summary>
        /// Name: Booked Applies to Services, ID: 5
        /// </summary>
        BookedAppliesToServices = 5, 
        /// <summary>
        /// Name: Installed Applies to Services, ID: 6
        /// </summary>
        InstalledAppliesToServices = 6, 
        /// <summary>
        /// Name: Canceled, ID: 3
        /// </summary>
        CanceledDeprecated = 3, 
        /// <summary>
        /// Name: Paid in Full, ID: 7
        /// </summary>
        PaidInFullDeprecated = 7, 
        /// <summary>
        /// Name: Complete, ID: 100001
        /// </summary>
        Complete = 100001, 
        /// <summary>
        /// Name: Partial, ID: 100002
        /// </summary>
        Partial = 100002, 
        /// <summary>
        /// Name: Cancelled, ID: 100003
        /// </summary>
        Canceled = 100003, 
    }

    // LeadQuality
    public enum LeadQuality
    {
        /// <summary>
        /// Name: Hot, ID: 1
        /// </summary>
        Hot = 1,
        /// <summary>
        /// Name: Warm, ID: 2
        /// </summary>
        Warm = 2,
        /// <summary>
        /// Name: Cold, ID: 3
        /// </summary>
        Cold = 3,
    }

    // LeadSource
    /// <summary>
    /// Name: LeadSource\([^\)]*\), ID: (-?[0-9]+)
    /// </summary>
    public enum LeadSource
    {
        /// <summary>
        /// Empty is -1 and the real codes run 1 to 10. default(LeadSource) is 0, which names no
        /// member, so Empty has to be set explicitly.
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: Advertisement, ID: 1
        /// </summary>
        Advertisement = 1, 
        /// <summary>
        /// Name: Employee Referral, ID: 2
        /// </summary>
        EmployeeReferral = 2, 
        /// <summary>
        /// Name: External Referral, ID: 3
        /// </summary>
        ExternalReferral = 3, 
        /// <summary>
        /// Name: Partner, ID: 4
        /// </summary>
        Partner = 4, 
        /// <summary>
        /// Name: Public Relations, ID: 5
        /// </summary>
        PublicRelations = 5, 
        /// <summary>
        /// Name: Seminar, ID: 6
        /// </summary>
        Seminar = 6, 
        /// <summary>
        /// Name: Trade Show, ID: 7
        /// </summary>
        TradeShow = 7, 
        /// <summary>
        /// Name: Web, ID: 8
        /// </summary>
        Web = 8, 
        /// <summary>
        /// Name: Word of Mouth, ID: 9
        /// </summary>
        WordOfMouth = 9, 
        /// <summary>
        /// Name: Other, ID: 10
        /// </summary>
        Other = 10, 
    }

    // LeadState
    public enum LeadState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Open = 0,
        /// <summary>
        /// Name: Qualified, ID: 1
        /// </summary>
        Qualified = 1,
        /// <summary>
        /// Name: Disqualified, ID: 2
        /// </summary>
        Disqualified = 2,
    }

    // LeadStatus
    public enum LeadStatus
    {
        /// <summary>
        /// Name: New, ID: 1
        /// </summary>
        New = 1, 
        /// <summary>
        /// Name: Contacted, ID: 2
        /// </summary>
        Contacted = 2, 
        /// <summary>
        /// Name: Qualified, ID: 3
        /// </summary>
        Qualified = 3, 
        /// <summary>
        /// Name: Lost, ID: 4
        /// </summary>
        Lost = 4, 
        /// <summary>
        /// Name: Cannot Contact, ID: 5
        /// </summary>
        CannotContact = 5, 
        /// <summary>
        /// Name: No Longer Interested, ID: 6
        /// </summary>
        NoLongerInterested = 6, 
        /// <summary>
        /// Name: Canceled, ID: 7
        /// </summary>
        Canceled = 7, 
    }

    // OpportunityRating
    public enum OpportunityRating
    {
        /// <summary>
        /// Name: Hot, ID: 1
        /// </summary>
        Hot = 1,
        /// <summary>
        /// Name: Warm, ID: 2
        /// </summary>
        Warm = 2,
        /// <summary>
        /// Name: Cold, ID: 3
        /// </summary>
        Cold = 3,
    }

    // OpportunityState
    public enum OpportunityState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Open = 0,
        /// <summary>
        /// Name: Won, ID: 1
        /// </summary>
        Won = 1,
        /// <summary>
        /// Name: Lost, ID: 2
        /// </summary>
        Lost = 2,
    }

    // OpportunityStatus
    public enum OpportunityStatus
    {
        /// <summary>
        /// Name: In Progress, ID: 1
        /// </summary>
        InProgress = 1, 
        /// <summary>
        /// Name: On Hold, ID: 2
        /// </summary>
        OnHold = 2, 
        /// <summary>
        /// Name: Won, ID: 3
        /// </summary>
        Won = 3, 
        /// <summary>
        /// Name: Canceled, ID: 4
        /// </summary>
        Canceled = 4, 
        /// <summary>
        /// Name: Out-Sold, ID: 5
        /// </summary>
        OutSold = 5, 
    }

    // phonecall priority
    /// <summary>
    /// Name: PhoneCallPriority\(Name: ([^\,]+), Id: ([0-9]+)\)
    /// </summary>
    public enum PhoneCallPriority
    {
        /// <summary>
        /// Name: Low, ID: 0
        /// </summary>
        Low = 0,
        /// <summary>
        /// Name: Normal, ID: 1
        /// </summary>
        Normal = 1,
        /// <summary>
        /// Name: High, ID: 2
        /// </summary>
        High = 2,
    }

    // PhoneCallState
    public enum PhoneCallState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Open = 0,
        /// <summary>
        /// Name: Completed, ID: 1
        /// </summary>
        Completed = 1,
        /// <summary>
        /// Name: Canceled, ID: 2
        /// </summary>
        Canceled = 2,
    }

    // PhoneCallStatus
    public enum PhoneCallStatus
    {
        /// <summary>
        /// Name: Open, ID: 1
        /// </summary>
        Open = 1,
        /// <summary>
        /// Name: Made, ID: 2
        /// </summary>
        Made = 2,
        /// <summary>
        /// Name: Canceled, ID: 3
        /// </summary>
        Canceled = 3,
        /// <summary>
        /// Name: Received, ID: 4
        /// </summary>
        Received = 4,
    }

    // PriceLevelState
    /// <summary>
    /// Name: PriceLevel\(.*?statecode=(Active|Inactive).*\), ID: ([0-9]+)
    /// </summary>
    public enum PriceLevelState
    {
        /// <summary>
        /// Name: Active, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Inactive, ID: 1
        /// </summary>
        Inactive = 1,
    }

    // PriceLevelStatus
    /// <summary>
    /// Name: PriceLevel\(.*?statuscode=(Active|Inactive).*\), ID: ([0-9]+)
    /// </summary>
    public enum PriceLevelStatus
    {
        /// <summary>
        /// Name: Active, ID: 100001
        /// </summary>
        Active = 100001,
        /// <summary>
        /// Name: Inactive, ID: 100002
        /// </summary>
        Inactive = 100002,
    }

    // ProductPriceLevelPricingMethod
    /// <summary>
    /// Name: ProductPriceList\(.*?pricingmethodcode=(CurrencyAmount|PercentOfList|PercentMarkupCurrentCost|PercentMarginCurrentCost|PercentMarkupStandardCost|PercentMarginStandardCost).*\), ID: ([0-9]+)
    /// </summary>
    public enum ProductPriceLevelPricingMethod
    {
        /// <summary>
        /// Name: percent, ID: 1
        /// </summary>
        CurrencyAmount = 1,
        /// <summary>
        /// Name: percent, ID: 2
        /// </summary>
        PercentOfList = 2,
        /// <summary>
        /// Name: percent, ID: 3
        /// </summary>
        PercentMarkupCurrentCost = 3,
        /// <summary>
        /// Name: percent, ID: 4
        /// </summary>
        PercentMarginCurrentCost = 4,
        /// <summary>
        /// Name: percent, ID: 5
        /// </summary>
        PercentMarkupStandardCost = 5,
        /// <summary>
        /// Name: percent, ID: 6
        /// </summary>
        PercentMarginStandardCost = 6,
    }

    // ProductPriceLevelQuantityControl
    /// <summary>
    /// Name: ProductPriceLevel\(.*?quantitysellingcode=(NoControl|Whole|WholeAndFractional).*\), ID: ([0-9]+)
    /// </summary>
    public enum ProductPriceLevelQuantitySelling
    {
        /// <summary>
        /// Name: No Control, ID: 1
        /// </summary>
        NoControl = 1, 
        /// <summary>
        /// Name: Whole, ID: 2
        /// </summary>
        Whole = 2, 
        /// <summary>
        /// Name: Whole and Fractional, ID: 3
        /// </summary>
        WholeAndFractional = 3, 
    }

    // ProductPriceLevelRoundingOption
    /// <summary>
    /// Name: ProductPriceLevel\(.*?RoundingOptionCode=(Empty|EndsIn|MultipleOf).*\), ID: ([0-9]+)
    /// </summary>
    public enum ProductPriceLevelRoundingOption
    {
        /// <summary>
        /// Empty (-1) marks no rounding option. Zero names no member.
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: EndsIn, ID: 1
        /// </summary>
        EndsIn = 1, 
        /// <summary>
        /// Name: MultipleOf, ID: 2
        /// </summary>
        MultipleOf = 2, 
    }

    // ProductPriceLevelRoundingPolicy
    /// <summary>
    /// Name: ProductPriceLevel\(.*?RoundingPolicyCode=(Empty|None|Up|Down|ToNearest).*\), ID: ([0-9]+)
    /// </summary>
    public enum ProductPriceLevelRoundingPolicy
    {
        /// <summary>
        /// Empty (-1) marks no rounding policy. It is a separate member from None (1).
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: None, ID: 1
        /// </summary>
        None = 1, 
        /// <summary>
        /// Name: Up, ID: 2
        /// </summary>
        Up = 2, 
        /// <summary>
        /// Name: Down, ID: 3
        /// </summary>
        Down = 3, 
        /// <summary>
        /// Name: To Nearest, ID: 4
        /// </summary>
        ToNearest = 4, 
    }

    // ProductState
    /// <summary>
    /// Name: ProductStateCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum ProductState
    {
        /// <summary>
        /// Name: Open, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Inactive, ID: 1
        /// </summary>
        Inactive = 1,
    }

    // ProductStatus
    /// <summary>
    /// Name: ProductStatusCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum ProductStatus
    {
        /// <summary>
        /// Name: Active, ID: 1
        /// </summary>
        Active = 1, 
        /// <summary>
        /// Name: Inactive, ID: 2
        /// </summary>
        Inactive = 2, 
    }

    // ProductType
    /// <summary>
    /// Name: (SalesInventory|MiscellaneousCharges|Services|FlatFees), ID: ([0-9]+)
    /// </summary>
    public enum ProductType
    {
        /// <summary>
        /// Name: Sales Inventory, ID: 1
        /// </summary>
        SalesInventory = 1, 
        /// <summary>
        /// Name: Miscellaneous Charges, ID: 2
        /// </summary>
        MiscellaneousCharges = 2, 
        /// <summary>
        /// Name: Services, ID: 3
        /// </summary>
        Services = 3, 
        /// <summary>
        /// Name: Flat Fees, ID: 4
        /// </summary>
        FlatFees = 4, 
    }

    // QualifyLeadCreateMask
    /// <summary>
    /// Name: QualifyLeadCreateMask\(Name: ([^\,]+), Id: ([0-9]+)\)
    /// </summary>
    [Flags]
    public enum QualifyLeadCreateMask
    {
        /// <summary>
        /// Name: None (31), ID: 0
        /// </summary>
        None = 0,
        /// <summary>
        /// Name: Account (32), ID: 1
        /// </summary>
        Account = 1,
        /// <summary>
        /// Name: Contact (33), ID: 2
        /// </summary>
        Contact = 2,
        /// <summary>
        /// Name: Opportunity (34), ID: 4
        /// </summary>
        Opportunity = 4,
    }

    // QuoteFreightTerms
    public enum QuoteFreightTerms
    {
        /// <summary>
        /// Empty (-1) marks no freight terms. Zero names no member.
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: FOB, ID: 1
        /// </summary>
        FOB = 1,
        /// <summary>
        /// Name: No Charge, ID: 2
        /// </summary>
        NoCharge = 2,
    }

    // QuoteState
    public enum QuoteState
    {
        /// <summary>
        /// Name: Draft, ID: 0
        /// </summary>
        Draft = 0,
        /// <summary>
        /// Name: Active, ID: 1
        /// </summary>
        Active = 1,
        /// <summary>
        /// Name: Won, ID: 2
        /// </summary>
        Won = 2,
        /// <summary>
        /// Name: Closed, ID: 3
        /// </summary>
        Closed = 3,
    }

    // QuoteStatus
    public enum QuoteStatus
    {
        /// <summary>
        /// Name: In Progress, ID: 2
        /// </summary>
        InProgress = 2, 
        /// <summary>
        /// Name: Open, ID: 3
        /// </summary>
        Open = 3, 
        /// <summary>
        /// Name: Won, ID: 4
        /// </summary>
        Won = 4, 
        /// <summary>
        /// Name: Lost, ID: 5
        /// </summary>
        Lost = 5, 
        /// <summary>
        /// Name: Canceled, ID: 6
        /// </summary>
        Canceled = 6, 
        /// <summary>
        /// Name: Revised, ID: 7
        /// </summary>
        Revised = 7, 
        /// <summary>
        /// Name: InProgress, ID: 1
        /// </summary>
        InProgress_ = 1, 
    }

    // SalesOrderFreightTerms
    public enum SalesOrderFreightTerms
    {
        /// <summary>
        /// Empty (-1) marks no freight terms. Zero names no member.
        /// </summary>
        Empty = -1,
        /// <summary>
        /// Name: FOB, ID: 1
        /// </summary>
        FOB = 1,
        /// <summary>
        /// Name: No Charge, ID: 2
        /// </summary>
        NoCharge = 2,
    }

    // SalesOrderState
    /// <summary>
    /// Name: SalesOrderStateCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum SalesOrderState
    {
        /// <summary>
        /// Name: Active, ID: 0
        /// </summary>
        Active = 0,
        /// <summary>
        /// Name: Submitted, ID: 1
        /// </summary>
        Submitted = 1,
        /// <summary>
        /// Name: Canceled, ID: 2
        /// </summary>
        Canceled = 2,
        /// <summary>
        /// Name: Fulfilled, ID: 3
        /// </summary>
        Fulfilled = 3,
        /// <summary>
        /// Name: Invoiced, ID: 4
        /// </summary>
        Invoiced = 4,
    }

    // SalesOrderStatus
    /// <summary>
    /// Name: SalesOrderStatusCode\([^\)]+\), ID: ([0-9]+)
    /// </summary>
    public enum SalesOrderStatus
    {
        /// <summary>
        /// Name: In Progress, ID: 3
        /// </summary>
        InProgress = 3, 
        /// <summary>
        /// Name: No Money, ID: 4
        /// </summary>
        NoMoney = 4, 
        /// <summary>
        /// Name: New, ID: 1
        /// </summary>
        New = 1, 
        /// <summary>
        /// Name: Pending, ID: 2
        /// </summary>
        Pending = 2, 
        /// <summary>
        /// Name: Complete, ID: 100001
        /// </summary>
        Complete = 100001, 
        /// <summary>
        /// Name: Partial, ID: 100002
        /// </summary>
        Partial = 100002, 
        /// <summary>
        /// Name: Invoiced, ID: 100003
        /// </summary>
        Invoiced = 100003, 
    }

}

namespace MobileCrm.Controllers.Field
{
    /// <summary>
    /// Enumerates the backend property types corresponding to the field's <see cref="FieldTypes"/>
    /// </summary>
    enum PropertyType
    {
        /// <summary>
        /// The values start at 10000, so default(PropertyType), which is 0, names no member.
        /// </summary>
        String = 10000,
        Number = 10001,
        Date = 10002,
        Boolean = 10003,
    }

    /// <summary>
    /// Describes how does the recurring appointment end
    /// </summary>
    public enum RecurrenceEndType
    {
        /// <summary>
        /// The values start at 10000, so a zero value names no member.
        /// </summary>
        AfterXRepeats = 10000,
        OnSpecificDate = 10001
    }
    /// <summary>
    /// Describes how should the recurring work order be scheduled when its repetition coincides with a holiday
    /// </summary>
    public enum RecurrenceHolidayScheduling
    {
        /// <summary>
        /// The values start at 10000, so a zero value names no member.
        /// </summary>
        Schedule = 10000,
        ScheduleBefore = 10001,
        ScheduleAfter = 10002,
        DoNotSchedule = 10003,
    }
    /// <summary>
    /// Describes how frequently does the work order repeat
    /// </summary>
    public enum RecurrenceInterval
    {
        /// <summary>
        /// The values start at 10000, so a zero value names no member.
        /// </summary>
        Daily = 10000,
        Weekly = 10001,
        Monthly = 10002,
        Yearly = 10003,
    }

    /// <summary>
    /// Describes if a monthly repetition should repeat on a specific month day or a specific day of a specific week
    /// </summary>
    public enum RecurrenceMonthDayKind
    {
        /// <summary>
        /// The values start at 10000, so a zero value names no member.
        /// </summary>
        SpecificDay = 10000,
        DayOfSpecificWeek = 10001
    }

    // WorkOrderScheduleStatus
    public enum WorkOrderScheduleStatus
    {
        /// <summary>
        /// Name: New, ID: 0
        /// </summary>
        New = 0,
        /// <summary>
        /// Name: Planned, ID: 1
        /// </summary>
        Planned = 1,
        /// <summary>
        /// Name: Traveling, ID: 2
        /// </summary>
        Traveling = 2,
        /// <summary>
        /// Name: Arrived, ID: 3
        /// </summary>
        Arrived = 3,
        /// <summary>
        /// Name: Working, ID: 4
        /// </summary>
        Working = 4,
        /// <summary>
        /// Name: OnBreak, ID: 5
        /// </summary>
        OnBreak = 5,
        /// <summary>
        /// Name: Completed, ID: 6
        /// </summary>
        Completed = 6,
        /// <summary>
        /// Name: Canceled, ID: 7
        /// </summary>
        Canceled = 7,
    }

    // WorkOrderStatus
    public enum WorkOrderStatus
    {
        /// <summary>
        /// Name: Draft, ID: 0
        /// </summary>
        Draft = 0,
        /// <summary>
        /// Name: Completed, ID: 1
        /// </summary>
        Completed = 1,
        /// <summary>
        /// Name: Canceled, ID: 2
        /// </summary>
        Canceled = 2,
        /// <summary>
        /// Name: Ready, ID: 3
        /// </summary>
        Ready = 3,
        /// <summary>
        /// Name: Scheduled, ID: 4
        /// </summary>
        Scheduled = 4,
    }

    // WorkOrderStatusCategory
    public enum WorkOrderStatusCategory
    {
        /// <summary>
        /// Name: Idle, ID: -1
        /// </summary>
        Idle = -1,
        /// <summary>
        /// Name: Travel, ID: 0
        /// </summary>
        Travel = 0,
        /// <summary>
        /// Name: Work, ID: 1
        /// </summary>
        Work = 1,
        /// <summary>
        /// Name: Break, ID: 2
        /// </summary>
        Break = 2,
    }
}

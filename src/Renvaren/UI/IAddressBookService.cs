/*
 * Access to the device address book: all contacts changed since a date, one contact by record id,
 * or the contacts matching a property kind or a kind and value. AddressBookRecordPropertyType
 * encodes each property as a kind base plus a small variant, e.g. PhoneWork 1025 is PhoneKind 1024
 * + 1 and Main is 1026.
 */
using System;
using System.Collections.Generic;

namespace Renvaren.UI
{
    public enum AddressBookRecordPropertyType
    {
        PhoneWork = 1025,
        Main,
        PhoneHome,
        PhoneOther,

        WorkFax = 2049,
        HomeFax,
        OtherFax,

        Mobile = 513,
        iPhone,

        EmailWork = 257,
        EmailHome,
        EmailOther,
        EmailiCloud,

        Pager = 4097,
        Url,
        IM = 4100,

        Unknown = 4106,

        AddressHome = 5633,
        AddressWork = 5634,
        AddressOther = 5636,

        EmailKind = 256,
        MobileKind = 512,
        PhoneKind = 1024,
        FaxKind = 2048,
        AddressKind = 5632,
        UnknownKind = 4096,
        /// <summary>
        /// 65280 is 0xFF00, so value &amp; KindMask drops the low-byte variant: EmailHome 258 &amp;
        /// 0xFF00 = 256, EmailKind.
        /// </summary>
        KindMask = 65280,

        // Channel and variant names the controllers combine, e.g. OnEmail | Work is EmailWork.
        // OnCard and OnMap use bits no other kind has.
        None = 0,
        Work = 1,
        Home = 2,
        OnEmail = EmailKind,
        OnPhone = PhoneKind,
        OnFax = FaxKind,
        OnCard = 8192,
        OnMap = 16384,
        Email = EmailKind,
        EmailType = EmailKind,
        Phone = PhoneKind,
        /// <summary>
        /// 1024 | 512 = 1536, the phone and mobile kinds together; no single listed property has
        /// this value.
        /// </summary>
        PhysicalPhone = PhoneKind | MobileKind,
        TypeMask = KindMask,
        // Names the callers use.
        HomeEmail = EmailHome,
        WorkEmail = EmailWork,
        WorkPhone = PhoneWork,
        MobilePhone = Mobile,
        BusinessCard = 4107,
    }

    public interface IAddressBookService : IDisposable
    {
        IEnumerable<AddressBookRecord> GetContacts(DateTime? minimalModificationDate);
        AddressBookRecord GetContact(string recordId);

        IEnumerable<AddressBookRecord> QueryContacts(AddressBookRecordPropertyType kind);
        AddressBookRecord FindContact(AddressBookRecordPropertyType kind, string value);
    }
}

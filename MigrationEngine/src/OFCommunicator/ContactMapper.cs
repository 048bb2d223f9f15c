/*
 * Copies the name, work, personal, contact and address details of a stored contact onto the Graph
 * contact the destination uploads. Every text value passes through Text, so blank or
 * whitespace-only values become null, and string arrays pass through List, so an array with
 * nothing left becomes null. The email, phone and postal lists keep only entries that carry a
 * value. Dates pass through Date, which drops the unset minimum and maximum values.
 */
using Aspose.Email.Mapi;
using CommonAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OFCommunicator
{
    /// <summary>Turns a stored contact into the Graph contact the destination uploads.</summary>
    public static class ContactMapper
    {
        /// <summary>
        /// displayName falls back to the subject and personalNotes to the body when the primary
        /// field is blank. Birthday stays a DateTimeOffset, while weddingAnniversary is written as
        /// a yyyy-MM-dd string, so a stored 1999-06-05 becomes "1999-06-05".
        /// </summary>
        public static Contact ToContact(MapiContact c)
        {
            // Any of these info blocks may be null; every use below goes through ?. so a missing
            // block only empties its own fields.
            var name = c.NameInfo;
            var work = c.ProfessionalInfo;
            var personal = c.PersonalInfo;
            var mails = c.ElectronicAddresses;
            var phones = c.Telephones;
            var places = c.PhysicalAddresses;
            // Of the three email slots, only those with a non-blank address are kept, in slot
            // order; with Email1 blank and Email3 set there is one entry. The email, phone and
            // address lists are empty, not null, when nothing is kept. A postal address needs text
            // in street, city, state, postal code or country, and a website entry appears only
            // when WebPage has text.
            return new Contact
            {
                displayName = Text(name?.DisplayName) ?? Text(c.Subject),
                title = Text(name?.DisplayNamePrefix),
                givenName = Text(name?.GivenName),
                middleName = Text(name?.MiddleName),
                surname = Text(name?.Surname),
                generation = Text(name?.Generation),
                initials = Text(name?.Initials),
                nickName = Text(name?.Nickname),
                companyName = Text(work?.CompanyName),
                jobTitle = Text(work?.Title),
                department = Text(work?.DepartmentName),
                officeLocation = Text(work?.OfficeLocation),
                profession = Text(work?.Profession),
                manager = Text(work?.ManagerName),
                assistantName = Text(work?.Assistant),
                birthday = Date(personal?.Birthday),
                weddingAnniversary = Date(personal?.WeddingAnniversary)?.ToString("yyyy-MM-dd"),
                spouseName = Text(personal?.SpouseName),
                children = List(personal?.Children),
                personalNotes = Text(personal?.Notes) ?? Text(c.Body),
                categories = List(c.Categories),
                emailAddresses = new[] { mails?.Email1, mails?.Email2, mails?.Email3 }
                    .Where(e => Text(e?.EmailAddress) != null)
                    .Select(e => new TypedEmailAddress { address = e.EmailAddress, name = Text(e.DisplayName) })
                    .ToList(),
                phones = new[]
                    {
                        ("business", phones?.BusinessTelephoneNumber), ("home", phones?.HomeTelephoneNumber),
                        ("mobile", phones?.MobileTelephoneNumber), ("other", phones?.OtherTelephoneNumber)
                    }
                    .Where(p => Text(p.Item2) != null)
                    .Select(p => new Phone { Type = p.Item1, Number = p.Item2 })
                    .ToList(),
                postalAddresses = new[] { ("business", places?.WorkAddress), ("home", places?.HomeAddress), ("other", places?.OtherAddress) }
                    .Where(a => a.Item2 != null && new[] { a.Item2.Street, a.Item2.City, a.Item2.StateOrProvince, a.Item2.PostalCode, a.Item2.Country }.Any(s => Text(s) != null))
                    .Select(a => new PhysicalAddress
                    {
                        type = a.Item1,
                        street = Text(a.Item2.Street),
                        city = Text(a.Item2.City),
                        state = Text(a.Item2.StateOrProvince),
                        postalCode = Text(a.Item2.PostalCode),
                        countryOrRegion = Text(a.Item2.Country)
                    })
                    .ToList(),
                websites = Text(mails?.WebPage) == null ? null : new List<Website> { new Website { type = "other", address = mails.WebPage } }
            };
        }

        /// <summary>
        /// Whitespace-only counts as blank and gives null.
        /// </summary>
        private static string Text(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

        private static List<string> List(string[] values)
        {
            // Keeps only non-blank entries, so { "", "Ann" } gives a list holding just "Ann".
            var list = values?.Where(v => Text(v) != null).ToList();
            // A null array, or one with no non-blank entries, gives null.
            return list == null || list.Count == 0 ? null : list;
        }

        /// <summary>A date as stored (no time zone shift); an unset date gives null.</summary>
        private static DateTimeOffset? Date(DateTime? d) =>
            d == null || d.Value == DateTime.MinValue || d.Value == DateTime.MaxValue ? (DateTimeOffset?)null : new DateTimeOffset(d.Value.Ticks, TimeSpan.Zero);
    }
}

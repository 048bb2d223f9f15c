/*
 * Data shapes for Graph contacts as JSON. Contact holds one contact, with its email addresses,
 * phones, postal addresses and websites as nested lists of small typed classes.
 * GraphContactResponse holds one page of a listing plus the link to the next page. Members spelled
 * exactly like their JSON names need no attribute under either serializer's default naming, so
 * only Pascal-case names and names that are not valid identifiers carry one attribute per
 * serializer.
 */
using System;
using System.Collections.Generic;
using NJ = Newtonsoft.Json;
using SJ = System.Text.Json.Serialization;

namespace CommonAPI
{
    /// <summary>
    /// A Graph (beta) contact. Member names are the JSON names; where they differ both
    /// Newtonsoft and System.Text.Json are told the JSON name, so either serializer gives the same
    /// JSON.
    /// </summary>
    public class Contact
    {
        /// <summary>
        /// Both attributes are needed: without one of them, that serializer would write the name as
        /// "Id" instead of "id".
        /// </summary>
        [NJ.JsonProperty("id")]
        [SJ.JsonPropertyName("id")]
        public string Id { get; set; }

        /// <summary>
        /// The JSON name contains "@" and ".", which a C# identifier cannot, so this attribute pair
        /// is the only mapping to it.
        /// </summary>
        [NJ.JsonProperty("@odata.etag")]
        [SJ.JsonPropertyName("@odata.etag")]
        public string ODataEtag { get; set; }

        public string changeKey { get; set; }
        /// <summary>
        /// Nullable, so a date missing from the JSON stays null rather than becoming
        /// DateTimeOffset.MinValue.
        /// </summary>
        public DateTimeOffset? createdDateTime { get; set; }
        public DateTimeOffset? lastModifiedDateTime { get; set; }
        public string parentFolderId { get; set; }
        /// <summary>
        /// Lists stay null, not empty, when the JSON omits them or sends null.
        /// </summary>
        public List<string> categories { get; set; }

        // Name
        public string displayName { get; set; }
        public string fileAs { get; set; }
        public string title { get; set; }
        public string givenName { get; set; }
        public string middleName { get; set; }
        public string surname { get; set; }
        public string generation { get; set; }
        public string initials { get; set; }
        public string nickName { get; set; }
        public string yomiGivenName { get; set; }
        public string yomiSurname { get; set; }

        // Work
        public string companyName { get; set; }
        public string yomiCompanyName { get; set; }
        public string jobTitle { get; set; }
        public string department { get; set; }
        public string officeLocation { get; set; }
        public string profession { get; set; }
        public string manager { get; set; }
        public string assistantName { get; set; }

        // Personal
        public DateTimeOffset? birthday { get; set; }
        /// <summary>
        /// Kept as a string, unlike birthday, so the text is carried as received without date
        /// parsing.
        /// </summary>
        public string weddingAnniversary { get; set; }
        public string spouseName { get; set; }
        public List<string> children { get; set; }
        public string gender { get; set; }
        public string personalNotes { get; set; }

        // Addresses and numbers
        public List<TypedEmailAddress> emailAddresses { get; set; }
        public List<Phone> phones { get; set; }
        public List<PhysicalAddress> postalAddresses { get; set; }
        public List<Website> websites { get; set; }
        public List<string> imAddresses { get; set; }

        // Single-value shortcuts Graph may return; UploadContact clears them.
        public string mobilePhone { get; set; }
        public List<string> businessPhones { get; set; }
        public TypedEmailAddress primaryEmailAddress { get; set; }
        public TypedEmailAddress secondaryEmailAddress { get; set; }
        public TypedEmailAddress tertiaryEmailAddress { get; set; }
    }

    public class TypedEmailAddress
    {
        public string address { get; set; }
        public string name { get; set; }
        /// <summary>"personal", "work", "other" or "unknown".</summary>
        public string type { get; set; }
        public string otherLabel { get; set; }
    }

    public class Phone
    {
        /// <summary>
        /// Like Contact.Id, each Pascal-case member of Phone carries both attributes to keep the
        /// lower-case JSON name.
        /// </summary>
        [NJ.JsonProperty("number")]
        [SJ.JsonPropertyName("number")]
        public string Number { get; set; }

        /// <summary>"home", "business", "mobile", "other", "assistant", "homeFax", "businessFax",
        /// "otherFax", "pager" or "radio".</summary>
        [NJ.JsonProperty("type")]
        [SJ.JsonPropertyName("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// All fields are plain strings, and any of them is null when the JSON leaves it out.
    /// </summary>
    public class PhysicalAddress
    {
        /// <summary>"home", "business" or "other".</summary>
        public string type { get; set; }
        public string postOfficeBox { get; set; }
        public string street { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string countryOrRegion { get; set; }
        public string postalCode { get; set; }
    }

    public class Website
    {
        /// <summary>"home", "work", "blog", "profile" or "other".</summary>
        public string type { get; set; }
        public string address { get; set; }
        public string displayName { get; set; }
    }

    /// <summary>One page of a Graph contact listing.</summary>
    public class GraphContactResponse
    {
        /// <summary>
        /// Holds the contacts of this page only; a listing larger than one page is spread over
        /// several responses.
        /// </summary>
        public List<Contact> value { get; set; }

        /// <summary>
        /// Graph leaves this out on the last page, so it is null there and set on every earlier
        /// page.
        /// </summary>
        [NJ.JsonProperty("@odata.nextLink")]
        [SJ.JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}

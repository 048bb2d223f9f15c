// Stand-in for Aspose.Email.Mapi contacts: MapiContact and its groups of fields (all non-null by default).
using System;

namespace Aspose.Email.Mapi
{
    public class MapiContactName
    {
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string MiddleName { get; set; }
        public string DisplayName { get; set; }
        public string Initials { get; set; }
        public string DisplayNamePrefix { get; set; }
        public string Generation { get; set; }
        public string Nickname { get; set; }
    }

    public class MapiContactProfessional
    {
        public string CompanyName { get; set; }
        public string Title { get; set; }
        public string DepartmentName { get; set; }
        public string Profession { get; set; }
        public string OfficeLocation { get; set; }
        public string ManagerName { get; set; }
        public string Assistant { get; set; }
    }

    public class MapiContactElectronicAddress
    {
        public string EmailAddress { get; set; }
        public string DisplayName { get; set; }
    }

    public class MapiContactElectronicAddresses
    {
        public MapiContactElectronicAddress Email1 { get; set; } = new MapiContactElectronicAddress();
        public MapiContactElectronicAddress Email2 { get; set; } = new MapiContactElectronicAddress();
        public MapiContactElectronicAddress Email3 { get; set; } = new MapiContactElectronicAddress();
        public string WebPage { get; set; }
    }

    /// <summary>
    /// Only four numbers are kept here, whereas Aspose's telephone set also holds fax, pager, car,
    /// assistant and other numbers.
    /// </summary>
    public class MapiContactTelephones
    {
        public string BusinessTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
    }

    public class MapiContactPhysicalAddress
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string StateOrProvince { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }

    public class MapiContactPhysicalAddresses
    {
        public MapiContactPhysicalAddress WorkAddress { get; set; } = new MapiContactPhysicalAddress();
        public MapiContactPhysicalAddress HomeAddress { get; set; } = new MapiContactPhysicalAddress();
        public MapiContactPhysicalAddress OtherAddress { get; set; } = new MapiContactPhysicalAddress();
    }

    public class MapiContactPersonalInfo
    {
        public DateTime Birthday { get; set; }
        public DateTime WeddingAnniversary { get; set; }
        public string Notes { get; set; }
        public string SpouseName { get; set; }
        public string[] Children { get; set; } = new string[0];
        public string Hobbies { get; set; }
    }

    public class MapiContact : IMapiMessageItem
    {
        public string MessageClass { get; set; } = "IPM.Contact";
        public string Subject { get; set; }
        public string Body { get; set; }
        public string[] Categories { get; set; } = new string[0];
        public MapiContactName NameInfo { get; set; } = new MapiContactName();
        public MapiContactProfessional ProfessionalInfo { get; set; } = new MapiContactProfessional();
        public MapiContactElectronicAddresses ElectronicAddresses { get; set; } = new MapiContactElectronicAddresses();
        public MapiContactTelephones Telephones { get; set; } = new MapiContactTelephones();
        public MapiContactPhysicalAddresses PhysicalAddresses { get; set; } = new MapiContactPhysicalAddresses();
        public MapiContactPersonalInfo PersonalInfo { get; set; } = new MapiContactPersonalInfo();
    }
}

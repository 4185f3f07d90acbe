/*
 * Plain data classes describing directory records: people, companies with their contact persons
 * and locations, addresses, units, users with their department and group memberships, departments,
 * groups, clients, buildings and payments. The classes hold no logic. Records point at each other
 * through nullable id properties, and several also carry the referenced object itself, such as
 * DirectoryUser.PersonId beside Person or DirectoryUnit.CompanyId beside Company. Most records
 * carry a nullable UnitId, while DirectoryGroup, DirectoryClientsOld and DirectoryCommunBuilding
 * declare it as a plain int. Only the person, company, contact person, location and address
 * classes implement IDmsAuthWritable.
 */
using System;

namespace LandeLor.Authenticator
{
    public class DirectoryPerson : IDmsAuthWritable
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? PersonalIdentificationNumber { get; set; }
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }
        /// <summary>
        /// IsActive is a nullable bool, so null is a third state apart from true and false, and
        /// nothing here gives it a default.
        /// </summary>
        public bool? IsActive { get; set; }
        public int? PaperId { get; set; }
        public int? GenderId { get; set; }
    }
    public class DirectoryCompany : IDmsAuthWritable
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? Name { get; set; }
        public string? Cif { get; set; }
        public string? Website { get; set; }      
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }
        public int? BankId { get; set; }
        public decimal? SocialCapital { get; set; }
        public string? Nirc { get; set; }
        public bool? IsActive { get; set; }
       
    }
    public class DirectoryCompanyContactPerson : IDmsAuthWritable
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public int? CompanyId { get; set; }      
        public int? PersonId { get; set; }
        /// <summary>
        /// Unlike the IsActive flags on the other records, this flag is inverted: true marks the
        /// contact person as inactive.
        /// </summary>
        public bool? IsInactive { get; set; }
        /// <summary>
        /// Person is declared non-nullable but has no initializer, so it is null until a caller
        /// assigns it; the same holds for the other object properties in these classes.
        /// </summary>
        public DirectoryPerson Person { get; set; }

    }

    public class DirectoryCompanyLocation : IDmsAuthWritable
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? Cif { get; set; }
        public int? AddressId { get; set; }
        public int? CompanyId { get; set; }
        public DirectoryAddress Address { get; set; }

    }
    public class DirectoryAddress : IDmsAuthWritable
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? Country { get; set; }
        public string? County { get; set; }
        public string? Settlement { get; set; }
        public string? Village { get; set; }
        public string? Street { get; set; }
        public string? Number { get; set; }
        public string? Block { get; set; }
        public string? Stair { get; set; }
        public string? Sector { get; set; }
        public string? Floor { get; set; }
        public string? Apartment { get; set; }
        public string? PostalCode { get; set; }
    }
    /// <summary>
    /// Filter of IDmsAuthDirectory.GetUsersAsync(DirectoryQuery): the given user ids (all when
    /// null), inactive users only when asked for.
    /// </summary>
    public class DirectoryQuery
    {
        public IEnumerable<int>? Ids { get; set; }
        public bool IncludeInactive { get; set; }
    }
    public class DirectoryUnit
    {
        public int Id { get; set; }
        public string? Uniqueidentifier { get; set; }
        public int? CompanyId { get; set; }
        public bool? IsActive { get; set; }
        public int? LanguageId { get; set; }
        public DirectoryCompany Company { get; set; }

    }
    public class DirectoryUser
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public int? PersonId { get; set; }
        /// <summary>
        /// UserName and EmailAddress are non-nullable strings with no initializer, so a new
        /// instance still holds null for both.
        /// </summary>
        public string UserName { get; set; }
        public string EmailAddress { get; set; }
        public bool? IsActive { get; set; }
        /// <summary>
        /// IsAdmin and IsSuperAdmin are separate nullable flags, and nothing here ties one to the
        /// other.
        /// </summary>
        public bool? IsAdmin { get; set; }      
        public bool? IsSuperAdmin { get; set; }
        public int? LanguageId { get; set; }
        public int? DefaultDepartmentId { get; set; }
        public int? DefaultPositionId { get; set; }
        public string? ExternalId { get; set; }
        public DirectoryPerson Person { get; set; }

    }
    /// <summary>
    /// Links a user to a department by id and also carries both linked objects; IsLeader and
    /// IsRepresentative mark the user's role there.
    /// </summary>
    public class DirectoryUserDepartment
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public int? DepartmentId { get; set; }
        public int? UserId { get; set; }
        public bool? IsLeader { get; set; }
        public bool? IsRepresentative { get; set; }
        public DirectoryUser User { get; set; }
        public DirectoryDepartment Department { get; set; }

    }
    public class DirectoryUserGroup
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public int? GroupId { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// Only the User object is carried; the group is reached through GroupId alone.
        /// </summary>
        public DirectoryUser User { get; set; }

    }
    public class DirectoryDepartment
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? EmailAddress { get; set; }
        /// <summary>
        /// ParentId has no matching object property, so whatever it refers to must be looked up by
        /// its id.
        /// </summary>
        public int? ParentId { get; set; }
    }
    public class DirectoryGroup
    {
        public int Id { get; set; }
        public int UnitId { get; set; }
        public string? Name { get; set; }
    }
    public class DirectoryClientsOld
    {
      
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }       
        public int? PaymentDays { get; set; }
        /// <summary>
        /// IsCompany sits beside both the CompanyId/Company and PersonId/Person pairs, and nothing
        /// in this class enforces that only the matching pair is filled.
        /// </summary>
        public bool? IsCompany { get; set; }
        public int? CompanyId { get; set; }
        public int? PersonId { get; set; }
        public int UnitId { get; set; }
        /// <summary>
        /// CreationDate is a non-nullable DateTime, so an unset value reads as DateTime.MinValue,
        /// while ModifiedDate stays null until set.
        /// </summary>
        public DateTime CreationDate { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public int? LanguageId { get; set; }
        public bool? IsUnit { get; set; }
        public DirectoryPerson Person { get; set; }
        public DirectoryCompany Company { get; set; }
    }

    public class DirectoryCommunBuilding
    {
        public int Id { get; set; }

        public int UnitId { get; set; }

        /// <summary>
        /// The address link here is a non-nullable IdAddress, so an unset value is 0 rather than
        /// null.
        /// </summary>
        public int IdAddress { get; set; }

        public string Name { get; set; } = string.Empty;

        public string? Description { get; set; }

        public string? Cf { get; set; }

        /// <summary>
        /// BuiltUpArea and UsableArea are non-nullable decimals that read as 0 when not set.
        /// </summary>
        public decimal BuiltUpArea { get; set; }

        public decimal UsableArea { get; set; }

        public int? RoomsNumber { get; set; }

        public bool? IsActive { get; set; }

    }
    public class DirectoryNetopiaPayment
    {
        public int Id { get; set; }
        public int? UnitId { get; set; }
        /// <summary>
        /// Date is non-nullable, while the amount and its currency are held in separate nullable
        /// fields.
        /// </summary>
        public DateTime Date { get; set; }
        public int? TranzactionId { get; set; }
        public bool? IsPayed { get; set; }
        public string? Description { get; set; }
        public string? OrderId { get; set; }
        public decimal? Value { get; set; }
        public string? Currency { get; set; }
        public string? PayDetails { get; set; }
    }
}

/*
 * Holds one unit's persons and companies in memory. It uses them to tell whether a petent id is a
 * person or a company, to fetch contact details and to check and normalise incoming petent data.
 * LoadAsync fetches both lists, and the constructor keys them by Id; every other method reads only
 * those two dictionaries.
 */
using SyviTecDB.Models;

namespace LandeLor.Authenticator;

public sealed class PetentDirectory
{
    public const string Person = "person";
    public const string Company = "company";

    private readonly Dictionary<int, Contact> persons;
    private readonly Dictionary<int, Contact> companies;

    public PetentDirectory(
        IEnumerable<DirectoryPerson> persons,
        IEnumerable<DirectoryCompany> companies)
    {
        // ToDictionary throws if two rows share an Id. The name joins first and last name and
        // trims, so FirstName "A" with LastName null gives "A " and then "A".
        this.persons = persons.ToDictionary(
            p => p.Id,
            p => new Contact(
                (p.FirstName + " " + p.LastName).Trim(),
                p.EmailAddress,
                p.PhoneNumber));

        this.companies = companies.ToDictionary(
            c => c.Id,
            c => new Contact(c.Name, c.EmailAddress, c.PhoneNumber));
    }

    public static async Task<PetentDirectory> LoadAsync(IDmsAuthDirectory directory, int? unitId)
    {
        var persons = await directory.GetPersonsAsync(unitId);
        var companies = await directory.GetCompaniesAsync(unitId);
        return new PetentDirectory(persons, companies);
    }

    /// <summary>
    /// An explicit "person" or "company" is returned as given, and any other non-null type yields
    /// null. A null type is inferred from the dictionaries: id 7 only among persons gives "person",
    /// and id 7 in both or in neither gives null.
    /// </summary>
    public string? ResolveType(string type, int? id)
    {
        if (id is null) return null;
        if (type is Person or Company) return type;
        if (type is not null) return null;
        var isPerson = persons.ContainsKey(id.Value);
        var isCompany = companies.ContainsKey(id.Value);
        return isPerson == isCompany ? null : isPerson ? Person : Company;
    }

    public Contact? Resolve(string type, int? id)
    {
        var resolved = ResolveType(type, id);
        if (resolved is null || id is null) return null;
        // Any resolved type other than Company is read from the persons dictionary.
        return resolved == Company
            ? companies.GetValueOrDefault(id.Value)
            : persons.GetValueOrDefault(id.Value);
    }

    public Contact? Recipient(string? type, int? id, int? representativeId) =>
        representativeId is null ? Resolve(type!, id) : Resolve(Person, representativeId);

    /// <summary>
    /// Checks run in order: type value, then representative existence, then petent resolution, then
    /// representative allowed only for a company. PetentType is overwritten with the resolved type
    /// only once all checks pass.
    /// </summary>
    public void Validate(PetentDataDTO? data)
    {
        if (data is null) return;
        if (data.PetentType is not (null or Person or Company))
            throw new ArgumentException("Tipul petentului trebuie să fie person sau company.");
        if (data.PetentRepresentativeId is not null && Resolve(Person, data.PetentRepresentativeId) is null)
            throw new ArgumentException("Reprezentantul petentului nu a fost găsit în unitatea curentă.");
        if (data.PetentId is null) return;
        var resolved = ResolveType(data.PetentType!, data.PetentId);
        // ResolveType accepts an explicit type without lookup, so Resolve is what confirms the id
        // really exists under that type.
        if (resolved is null || Resolve(resolved, data.PetentId) is null)
            throw new ArgumentException(
                "Petentul nu poate fi identificat. Selectați din nou persoana fizică sau juridică.");
        if (resolved == Person && data.PetentRepresentativeId is not null)
            throw new ArgumentException("Reprezentantul poate fi selectat doar pentru o persoană juridică.");
        data.PetentType = resolved;
    }

    public sealed record Contact(string Name, string? Email, string? Phone);
}

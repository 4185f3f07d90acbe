/*
 * Holds a claim request, a small user shape, and several classes that have no members and serve as
 * named types. The claim request inherits every member of PetentDataDTO and adds the CategoryId to
 * claim under.
 */
using LandeLor.Authenticator;
using LandeLor.Models.DocumentManageement;

namespace IxroNex.Models.DocumentManageement;

public class DummyRegistryClaimRequest : PetentDataDTO
{
    public int CategoryId { get; set; }
}

public class DummyRegistryUserDTO
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

// The shapes named by IDummyRegistryService, which nothing implements or calls.
public class DummyRegistryConfigDTO
{
}

public class DummyRegistryPoolItemDTO
{
}

public class DummyRegistryDailySlotDTO
{
}

public class TodayStatusDTO
{
}

public class SeedResultDTO
{
}

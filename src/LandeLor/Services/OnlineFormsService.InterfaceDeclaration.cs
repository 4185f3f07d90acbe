using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class OnlineFormsService : IOnlineFormsService
    {
    }
}

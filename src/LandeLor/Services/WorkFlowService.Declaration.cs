using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
    }
}

using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB;
using SyviTecDB.Repositories;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
    }
}

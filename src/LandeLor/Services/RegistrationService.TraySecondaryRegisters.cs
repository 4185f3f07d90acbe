/*
 * Two EF Core queries over the shared _dmsDB context feed the tray: one lists a file folder's
 * registrations that carry a secondary register, the other lists the secondary registers a unit
 * can use. Both project their rows into DTOs and run asynchronously.
 */
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Models.DocumentManageement;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class RegistrationService : IRegistrationService
    {
        public async Task<List<FileSecondaryRegisterDTO>> GetSecondaryRegisterForFilesInTray(int fileFolderId)
        {
            // The inner join drops registrations whose secondary register id matches no secondary
            // register. Ordering by Id after Date keeps registrations from the same date in a
            // fixed, newest-first order. A null RegistrationNumber becomes an empty string.
            return await (_dmsDB.DmsRegisters
                                        .Join(_dmsDB.DmsSecondaryRegisters,
                                                r => r.SecoundaryRegisterId,
                                                s => s.Id,
                                                (r, s) => new { r, s })
                                        .Where(h => h.r.FileFolderId == fileFolderId  
                                        &&  h.r.SecoundaryRegisterId!=null
                                       )
                                        .OrderByDescending(h => h.r.Date).ThenByDescending(h => h.r.Id).Select(g => new FileSecondaryRegisterDTO
                                        {
                                            RegisterId = g.r.Id,
                                            SecondaryRegisterId = g.s.Id,
                                            SecondaryRegisterName = g.s.RegisterName,
                                            RegistrationNumber = g.r.RegistrationNumber ?? string.Empty ,
                                            Date = g.r.Date,
                                            PetentObservations = g.r.PetentObservations
                                        })
                                        .ToListAsync());
        }

        public async Task<List<SecondaryRegisterDTO>> GetSecondaryRegisterForUnitTray2(int unitId)
        {
            // The left join keeps registers with no unit link (rs == null). Since && binds tighter
            // than ||, a linked register passes only through a row for this unit that is not
            // removed. Rows for other units are dropped. A register with two such rows for this
            // unit appears twice.
            return await (from s in _dmsDB.DmsSecondaryRegisters

                          join rs in _dmsDB.DmsRegisterUnitSecondaryRegisters on s.Id equals rs.SecondaryRegisterId into rsJoin
                          from rs in rsJoin.DefaultIfEmpty()

                          where rs == null || rs.UnitId == unitId && rs.IsRemoved != true || rs.Id == null

                          select new SecondaryRegisterDTO
                          {
                              Id = s.Id,
                              SecondaryRegisterName = s.RegisterName,
                              RegistryPrefix = s.RegistryPrefix,
                          }).ToListAsync();
        }
    }
}

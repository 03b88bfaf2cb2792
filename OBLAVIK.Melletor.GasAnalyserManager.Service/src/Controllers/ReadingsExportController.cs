/*
 * Exposes create, read, update and delete endpoints for readings export mappings. Each endpoint
 * translates between the ReadingsExportConfig shape used by clients and the ReadingsExportMappings
 * entity stored through the database context. Reading returns the mappings visible to an optional
 * user. Create, update and delete answer 400 when the save reports no affected rows, except that
 * update treats an unchanged record as success. Only delete catches exceptions, logging them
 * before replying with the message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ReadingsExportController : Controller
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        /// <summary>
        /// Used only by Delete, to record caught exceptions.
        /// </summary>
        private ILogger logger;

        public ReadingsExportController(OBLAVIKGasAnalyserManagerContext context, ILogger<ReadingsExportController> logging)
        {
            db = context;
            logger = logging;
        }

        [HttpGet]
        public async Task<ActionResult<ReadingsExportConfigCollection>> GetExportMappingsAsync(Guid? user)
        {
            ReadingsExportConfigCollection result = new ReadingsExportConfigCollection();
            // Because && binds tighter than ||, no user returns every mapping, and a given user
            // gets the mappings they own plus every shared one. For user A, a shared mapping owned
            // by B and A's own private mapping are returned, but B's private mapping is not.
            List<ReadingsExportMappings> dbresult = await db.ReadingsExportMappings.Where(x => !user.HasValue || (user.HasValue && x.User == user || x.IsShared == true)).ToListAsync();

            // Entity fields are copied to differently named config properties, e.g. Name to
            // ConfigName and MapColumns to Channels. Create and Update copy the same fields in the
            // other direction, so all three lists must be kept in step.
            foreach(ReadingsExportMappings item in dbresult)
            {
                result.Add(new ReadingsExportConfig()
                {
                    Id = item.Id,
                    ConfigName = item.Name,
                    FileNameTemplate = item.FileNameTemplate,
                    SaveLocation = item.SaveLocation,
                    Channels = item.MapColumns,
                    Default = item.IsDefault,
                    Shared = item.IsShared,
                    IncludeSerial = item.IncludeSerial,
                    FileType = item.FileType,
                    ExportTo = item.ExportTo,
                    User = item.User
                });
            }
            return result;
        }

        [HttpPost]
        [Route("Create")]
        public async Task<ActionResult<int>> CreateNewExportMapping([FromBody] ReadingsExportConfig exportMapping)
        {
            ReadingsExportMappings dbExport = new ReadingsExportMappings()
            {
                Name = exportMapping.ConfigName,
                FileNameTemplate = exportMapping.FileNameTemplate,
                SaveLocation = exportMapping.SaveLocation,
                MapColumns = exportMapping.Channels,
                IsDefault = exportMapping.Default,
                IsShared = exportMapping.Shared,
                IncludeSerial = exportMapping.IncludeSerial,
                FileType = exportMapping.FileType,
                ExportTo = exportMapping.ExportTo,
                User = exportMapping.User
            };

            db.ReadingsExportMappings.Add(dbExport);
            int result = await db.SaveChangesAsync();

            if (result > 0)
            {
                // Id is read after SaveChangesAsync, because the save fills the database-generated
                // key into the entity.
                return dbExport.Id;
            }
            else
            {
                return BadRequest("Export mapping " + dbExport.Name + " could not be saved.");
            }
        }

        [HttpPut]
        [Route("Update")]
        public async Task<ActionResult<int>> UpdateExportMapping([FromBody] ReadingsExportConfig exportMapping)
        {
            // Find returns a tracked entity, so assigning its properties is enough for
            // SaveChangesAsync to write the update.
            ReadingsExportMappings dbExport = db.ReadingsExportMappings.Find(exportMapping.Id);

            if (dbExport != null)
            {
                dbExport.Name = exportMapping.ConfigName;
                dbExport.FileNameTemplate = exportMapping.FileNameTemplate;
                dbExport.SaveLocation = exportMapping.SaveLocation;
                dbExport.MapColumns = exportMapping.Channels;
                dbExport.IsDefault = exportMapping.Default;
                dbExport.IsShared = exportMapping.Shared;
                dbExport.IncludeSerial = exportMapping.IncludeSerial;
                dbExport.FileType = exportMapping.FileType;
                dbExport.ExportTo = exportMapping.ExportTo;
                // Every field, including the owning User, is overwritten from the request body.
                dbExport.User = exportMapping.User;

                // HasChanges is read before saving because the save resets change tracking. A
                // request identical to the stored row makes no changes, so the save returns 0 and
                // the !hasChanges branch still answers 200.
                bool hasChanges = db.ChangeTracker.HasChanges();
                int rowsAffected = await db.SaveChangesAsync();

                if (rowsAffected > 0 || !hasChanges)
                {
                    return Ok();
                }
                else
                {
                    return BadRequest("Mapping " + exportMapping.ConfigName + " could not be updated.");
                }
            }
            else
            {
                return NotFound();
            }
        }

        [HttpDelete]
        [Route("{Id}")]
        public async Task<ActionResult<int>> Delete(int Id)
        {
            try
            {
                // A missing Id answers 404 rather than 400.
                ReadingsExportMappings dbExport = db.ReadingsExportMappings.Find(Id);

                if (dbExport != null)
                {
                    db.ReadingsExportMappings.Remove(dbExport);
                    int result = await db.SaveChangesAsync();

                    if (result > 0)
                    {
                        return Ok();
                    }
                    else
                    {
                        return BadRequest(String.Format("Export Mapping {0} could not be deleted.", Id));
                    }
                }
                else
                {
                    return NotFound();
                }
            }
            catch(Exception ex)
            {
                // Exceptions from the lookup or the save are logged with their stack trace, while
                // the client gets a 400 with only the message.
                logger.LogError("Exception:" + ex.Message + " from " + ex.StackTrace);
                return BadRequest(ex.Message);
            }
        }
    }
}

/*
 * Provides create, read, update and delete endpoints for CSV import mappings kept in the
 * CsvImportMappings table, copying fields between the database entity and the Data-layer
 * CsvMapping type. Reads copy Id, Name, Columns, Delimiter and HasHeaders into new CsvMapping
 * objects, and writes copy Name, Columns, Delimiter and HasHeaders back. Each write counts as done
 * only when SaveChangesAsync reports at least one affected row. Update and delete look the row up
 * by the posted Id and answer 404 when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using CsvMapping = OBLAVIK.Melletor.GasAnalyserManager.Data.CsvMapping;


namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class CsvMappingsController : ControllerBase
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private ILogger logger;

        public CsvMappingsController(OBLAVIKGasAnalyserManagerContext context, ILogger<CsvMappingsController> logging)
        {
            db = context;
            logger = logging;
        }


        [HttpGet]
        public async Task<ActionResult<CsvMappingCollection>> GetMappingsAsync(int? id)
        {
            var result = new CsvMappingCollection();
            // With no id every row is kept; with one, only the row whose Id matches, so ?id=3
            // yields a collection of zero or one mapping.
            foreach (var mapping in await db.CsvImportMappings.Where(x => (!id.HasValue) || (id.HasValue && x.Id == id)).ToListAsync())
            {
                result.Add(new CsvMapping()
                {
                    Id = mapping.Id,
                    Name = mapping.Name,
                    Columns = mapping.Columns,
                    Delimiter = mapping.Delimiter,
                    HasHeaders = mapping.HasHeaders
                });
            }

            return result;
        }
        // POST: api/CsvMappings/Create
        [HttpPost("Create")]
        public async Task<ActionResult<int>> CreateNewMapping([FromBody] CsvMapping csvMapping)
        {
            // Any Id sent in the body is ignored; the store assigns the key, and EF Core writes it
            // back onto dbNewMap during SaveChangesAsync, which is the value returned.
            var dbNewMap = new OBLAVIK.Melletor.GasAnalyserManager.DataAccess.CsvImportMappings()
            {
                Name = csvMapping.Name,
                Columns = csvMapping.Columns,
                HasHeaders = csvMapping.HasHeaders,
                Delimiter = csvMapping.Delimiter
            };
            db.CsvImportMappings.Add(dbNewMap);
            // Zero saved rows is treated as failure and reported as 400 with the mapping name.
            if (await db.SaveChangesAsync() > 0)
            {
                return dbNewMap.Id;
            }
            return (ActionResult)BadRequest($"Mapping { csvMapping.Name } could not be saved.");

        }

        // PUT: api/CsvMappings/Update
        [HttpPut("Update")]
        public async Task<ActionResult<int>> UpdateMapping([FromBody] CsvMapping csvMapping)
        {
            // Find looks the row up by primary key and returns a tracked entity, so the
            // assignments below are picked up by SaveChangesAsync without further calls.
            var dbMap = db.CsvImportMappings.Find(csvMapping.Id);
            if (dbMap != null)
            {
                dbMap.Name = csvMapping.Name;
                dbMap.Delimiter = csvMapping.Delimiter;
                dbMap.Columns = csvMapping.Columns;
                dbMap.HasHeaders = csvMapping.HasHeaders;

                // If every posted value equals the stored one, change tracking can find nothing to
                // save, giving zero rows and therefore a 400 response.
                if (await db.SaveChangesAsync() > 0)
                {
                    return (ActionResult)Ok();
                }
                return (ActionResult)BadRequest($"Mapping { csvMapping.Name } could not be updated.");
            }
            else


                return (ActionResult)NotFound();

        }

        // Delete: api/CsvMappings/Delete
        [HttpDelete("Delete")]
        public async Task<ActionResult<int>> DeleteMapping([FromBody] CsvMapping csvMapping)
        {
            // Only the body's Id selects the row; Name is used just in the error message.
            var dbMap = db.CsvImportMappings.Find(csvMapping.Id);
            if (dbMap != null)
            {
                db.CsvImportMappings.Remove(dbMap);
                if (await db.SaveChangesAsync() > 0)
                {
                    return (ActionResult)Ok();
                }
                return (ActionResult)BadRequest($"Mapping { csvMapping.Name } could not be deleted.");
            }
            else
                return (ActionResult)NotFound();
        }
    }
}

/*
 * Exposes HTTP endpoints that read and edit gas mixes and their component rows through the Entity
 * Framework Core context. The GET action maps each GasMixes row and its GasMixesComponents rows
 * into GasMix objects, optionally rescaling unit 3 concentrations, and returns them alongside the
 * full gas and unit lists. Create, Update and Delete need the OpenIddict validation scheme, take
 * the caller's id from the "user_id" claim, write through the context, and call the activity
 * logger only after SaveChangesAsync reports changed rows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    /// ASP.NET Core replaces the [controller] token with the class name minus "Controller", so the
    /// actions sit under api/GasMixes.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class GasMixesController : ControllerBase
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        IGasComponents Gases;
        IUoMComponents _uoMs;
        IActivityLogger auditLogger;

        public GasMixesController(OBLAVIKGasAnalyserManagerContext context, IGasComponents gases, IActivityLogger logger, IUoMComponents uoMs)
        {
            db = context;
            Gases = gases;
            _uoMs = uoMs;
            auditLogger = logger;
        }

        /// <summary>
        /// A null Id returns every mix, and any other Id returns at most one. An unknown Id gives
        /// empty lists, not NotFound. Each mix runs its own component query.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<(List<GasMix> Mixes, List<GasComponent> AllComponents, List<DataAccess.UoM> AllUoMs)>> GetMixes(int? Id, bool onlyppm)
        {
            var Mixes = new List<GasMix>();
            var mixes = await db.GasMixes.Where(x => Id == null || (Id != null && x.Id == Id)).ToListAsync();
            foreach (GasMixes m in mixes)
            {
                var mix = new GasMix
                {
                    Id = m.Id,
                    MixName = m.MixName,
                    BottleSerial = m.BottleSerial,
                    ExpiryDate = m.ExpiryDate,
                    SamplePointLabel = m.SamplePointLabel,
                    Description = m.Description,
                    RunPump = m.PumpEnabled
                };
                mix.Components = new List<GasMixComponent>();
                var comps = await db.GasMixesComponents.Where(x => x.GasMixId == m.Id).ToListAsync();
                foreach (var comp in comps)
                {
                    // The stored value is used unchanged unless onlyppm asks for rescaling.
                    float NewCon = (float)comp.Concentration;

                    if (onlyppm)
                    {
                        // Only unit 3 is rescaled: 2.5 in unit 3 becomes 25000. Every other unit
                        // keeps its value and its unit id.
                        NewCon = comp.UoM == 3 ? (float)comp.Concentration * 10000 : (float)comp.Concentration;
                    }

                    // The reported unit is changed to 4 only for rows rescaled above, so value and
                    // unit stay consistent.
                    mix.Components
                        .Add(new GasMixComponent
                        {
                            MixId = comp.GasMixId,
                            Concentration = NewCon,
                            Gas = Gases.GetGasComponent(comp.GasId),
                            UoM = onlyppm && comp.UoM == 3 ? 4 : comp.UoM
                        });
                }
                Mixes.Add(mix);
            }

            return (Mixes, Gases.GetAllGasComponents(), _uoMs.GetAllUoMComponents());
        }

        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpPost("Create")]
        public async Task<ActionResult<int>> CreateGasMix([FromBody] GasMix gasMix)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            // If the claim is missing, new Guid receives null and throws, and the same happens for
            // a value that is not a GUID, so the request fails before any write.
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Names are checked for an exact match in the database. A duplicate is refused before
            // anything is added.
            var count = db.GasMixes.Where(gm => gm.MixName == gasMix.MixName).Select(gm => gm.Id).Count();

            if(count > 0)
            {
                return BadRequest("The gas mix with label " + gasMix.MixName + " already exists");
            }

            var dbNewMix = new GasMixes
            {
                MixName = gasMix.MixName,
                BottleSerial = gasMix.BottleSerial,
                ExpiryDate = gasMix.ExpiryDate,
                SamplePointLabel = gasMix.SamplePointLabel,
                Description = gasMix.Description,
                PumpEnabled = gasMix.RunPump
            };
            db.GasMixes.Add(dbNewMix);

            // The mix is saved first so the database assigns dbNewMix.Id, which the component rows
            // below need as their GasMixId.
            var changes = await db.SaveChangesAsync();

            if (changes <= 0)
            {
                return BadRequest("Gas Mix " + gasMix.MixName + " could not be saved.");
            }

            // Each component takes its GasId from comp.Gas.Id, so every component must carry a
            // Gas.
            foreach (var comp in gasMix.Components)
            {
                db.GasMixesComponents.Add(new GasMixesComponents
                {
                    GasMixId = dbNewMix.Id,
                    GasId = comp.Gas.Id,
                    Concentration = comp.Concentration,
                    UoM = comp.UoM
                });
            }

            // An empty component list adds nothing, so this returns zero and the request gets
            // BadRequest while the mix saved above stays in the database.
            changes = await db.SaveChangesAsync();

            if (changes <= 0)
            {
                return BadRequest("Gas components for " + gasMix.MixName + " could not be saved.");
            }

            // Logging happens only after both saves succeed, and it passes the stored entity with
            // its new Id.
            auditLogger.Log(userId, ActivityCodes.Create, null, ObjectTypes.GasMix, Guid.Empty, dbNewMix, dbNewMix.Id);

            return dbNewMix.Id;
        }

        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpPut("Update")]
        public async Task<ActionResult<int>> UpdateGasMix([FromBody] GasMix gasMix)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Find looks the mix up by primary key. A missing mix falls through to NotFound at the
            // end.
            var dbMixToUpdate = db.GasMixes.Find(gasMix.Id);
            if (dbMixToUpdate != null)
            {
                dbMixToUpdate.MixName = gasMix.MixName;
                dbMixToUpdate.BottleSerial = gasMix.BottleSerial;
                dbMixToUpdate.ExpiryDate = gasMix.ExpiryDate;
                dbMixToUpdate.Description = gasMix.Description;
                dbMixToUpdate.SamplePointLabel = gasMix.SamplePointLabel;
                dbMixToUpdate.PumpEnabled = gasMix.RunPump;

                // Loads the current component rows, tracked by the context, so edits to them are
                // saved below.
                dbMixToUpdate.GasMixesComponents = db.GasMixesComponents.Where(x => x.GasMixId == gasMix.Id).ToList();

                var compsToDelete = new List<GasMixesComponents>();
                // This is a separate copy: matched entries are removed from it, and what remains
                // is treated as new.
                var componentsToAdd = gasMix.Components.ToList();

                foreach (var dbcomp in dbMixToUpdate.GasMixesComponents)
                {
                    // Rows are matched by gas id. For example, stored gases 1 and 2 with requested
                    // gases 2 and 5 give: 2 updated, 1 deleted, 5 added. A gas listed twice in the
                    // request matches only once, so its second entry is added as a new row.
                    var mixcomp = gasMix.Components.FirstOrDefault(x =>
                        x.Gas.Id == dbcomp.GasId);
                    if (mixcomp != null)
                    {
                        componentsToAdd.Remove(mixcomp);
                        dbcomp.Concentration = mixcomp.Concentration;
                        dbcomp.UoM = mixcomp.UoM;
                    }
                    else
                    {
                        compsToDelete.Add(dbcomp);
                    }
                }
                foreach (var comp in compsToDelete)
                {
                    db.GasMixesComponents.Remove(comp);
                }
                foreach (var comp in componentsToAdd)
                {
                    db.GasMixesComponents.Add(new GasMixesComponents
                    {
                        GasMixId = gasMix.Id,
                        GasId = comp.Gas.Id,
                        Concentration = comp.Concentration,
                        UoM = comp.UoM
                    });
                }

                // One save commits the field edits, updates, deletions and additions together. If
                // the request matches the stored data, zero rows change and the BadRequest below
                // is returned.
                var changes = await db.SaveChangesAsync();

                if (changes > 0)
                {
                    // The request object is logged, not the tracked entity.
                    auditLogger.Log(userId, ActivityCodes.Update, null, ObjectTypes.GasMix, Guid.Empty, gasMix, gasMix.Id);
                    return Ok();
                }

                return BadRequest("Gas mix " + gasMix.MixName + " could not be updated or there were no changes.");              
            }

            return NotFound();
        }

        [Authorize(AuthenticationSchemes = "OpenIddict.Validation.AspNetCore")]
        [HttpDelete("Delete")]
        public async Task<ActionResult<int>> DeleteGasMix([FromBody] GasMix gasMix)
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            var userId = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            // Only gasMix.Id is used for the lookup. Include loads the component rows so they can
            // be removed in the same save as the parent.
            var dbMixToDelete = db.GasMixes.Include(x => x.GasMixesComponents).Where(x => x.Id == gasMix.Id).FirstOrDefault();

            if (dbMixToDelete != null)
            {
                foreach (var component in dbMixToDelete.GasMixesComponents)
                {
                    db.GasMixesComponents.Remove(component);
                }
                db.GasMixes.Remove(dbMixToDelete);
                // The count covers the removed components as well as the mix row.
                var deletions = await db.SaveChangesAsync();

                if (deletions > 0)
                {
                    // The deleted mix's Id is logged as the payload, since the entity no longer
                    // exists.
                    auditLogger.Log(userId, ActivityCodes.Delete, null, ObjectTypes.GasMix, Guid.Empty, gasMix.Id, gasMix.Id);
                    return Ok();
                }

                return BadRequest("Gas mix " + gasMix.MixName + " could not be deleted.");
            }

            return NotFound();
        }
    }
}

/*
 * Serves sample point profiles over HTTP. A GET reads profile master rows from the database, then
 * reads each profile's detail rows and turns each one into a property. The property's attributes
 * come from the injected sample point configuration service, not from the database, and detail
 * rows contribute only the property id. Any exception is logged with its stack trace and returned
 * to the caller as a bad request carrying the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using OBLAVIK.Software.Management.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SamplePointSetupController : ControllerBase
    {
        private readonly IConfiguration configuration;
        private readonly OBLAVIKGasAnalyserManagerContext DatabaseContext;

        private ILogger logger;
        private ISamplePointConfiguration spCfg;

        public SamplePointSetupController(Microsoft.Extensions.Configuration.IConfiguration cfg, OBLAVIK.Melletor.GasAnalyserManager.DataAccess.OBLAVIKGasAnalyserManagerContext context, ILogger<SamplePointSetupController> logging, ISamplePointConfiguration samplePointConfiguration)
        {
            this.configuration = cfg;
            this.DatabaseContext = context;
            this.logger = logging;
            this.spCfg = samplePointConfiguration;
        }

        /// <summary>
        /// Gets the profiles.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        [HttpGet("Profiles/{id?}")]
        public async Task<ActionResult<List<SamplePointProfile>>> ProfilesAsync(int? id)
        {
            try
            {
                // With no id the condition is true for every row, so all profiles are returned;
                // with an id only that profile matches, and an unknown id yields an empty list
                // rather than a not-found result.
                var sppms = await this.DatabaseContext.SamplePointProfileMaster.Where(profile => id.HasValue == false || profile.Id == id).ToListAsync();
                List<SamplePointProfile> resultList = new List<SamplePointProfile>();

                foreach (var dbProfile in sppms)
                {
                    var profile = new SamplePointProfile()
                    {
                        Description = dbProfile.Description,
                        Id = dbProfile.Id,
                        TimeCreatedUTC = dbProfile.DateCreatedUtc,
                        TimeModifiedUTC = dbProfile.DateModifiedUtc,
                        PropertyList = new List<SamplePointProperty>()
                    };

                    // This runs one query per profile, since detail rows link a profile to its
                    // property ids; ten profiles mean eleven database round trips in total.
                    var details = await this.DatabaseContext.SamplePointProfileDetail.Where(detail => detail.SamplePointProfileId == dbProfile.Id).ToListAsync();
                    foreach (var d in details)
                    {
                        // Every descriptive field of the returned property, such as name, limits,
                        // required flag and tooltip, is copied from this configuration entry; only
                        // Id comes from the detail row.
                        var spp = this.spCfg.GetSamplePointPropertyType(d.SamplePointPropertyId);

                        var propertyToAdd = new SamplePointProperty()
                        {
                            Id = d.SamplePointPropertyId,
                            Description = spp.Description,
                            TypeId = spp.TypeId,
                            UomId = spp.UomId,
                            Name = spp.Name,
                            Max = spp.Max,
                            Minimum = spp.Minimum,
                            Data = spp.Data,
                            Required = spp.Required,
                            MaxWidth = spp.MaxWidth,
                            Tooltip = spp.Tooltip
                        };

                        profile.PropertyList.Add(propertyToAdd);
                    }

                    resultList.Add(profile);
                }

                return resultList;
            }
            catch (Exception e)
            {
                // The log gets the message and stack trace, while the caller receives only the
                // message.
                logger.LogError("Exception:" + e.Message + " from " + e.StackTrace);
                return this.BadRequest(e.Message);
            }
        }
    }
}

/*
 * Lists change-log entries from a given time as DataActivity records, optionally narrowed by user
 * and object type. The query runs against ChangesLog through the database context, then each row
 * that has an object type is mapped into the Data-layer shape by casting its numeric codes to
 * enums.
 */
using Microsoft.AspNetCore.Mvc;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using System.Web;
using System.Text.Json;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DataActivityController : ControllerBase
    {
        /// <summary>
        /// Database Context
        /// </summary>
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private readonly ISamplePointAccess spAccess;
        private IGasComponents Gases;

        public DataActivityController(
            OBLAVIKGasAnalyserManagerContext context,
            ISamplePointAccess spAccess,
            IGasComponents gases)
        {
            db = context;
            this.spAccess = spAccess;
            this.Gases = gases;
        }

        [HttpGet]
        public async Task<List<DataActivity>> GetDataActivity(
            DateTime? from,
            Guid? user,
            int? type
            )
        {
            // Without a from value the cutoff is the server's local time at the request, so only
            // entries stamped at or after that moment match.
            var From = from ?? DateTime.Now;
            var result = new List<DataActivity>();
            // Access entries are always excluded. The user filter keeps entries whose UserId
            // differs from the given user, so user=X returns changes by everyone else; type
            // matches ObjectTypeId exactly.
            var changes = db.ChangesLog.Where(x => 
                x.TimeStamp >= From &&
                x.ActivityCode != DataAccess.ActivityCodes.Access &&
                ((!user.HasValue) || (user.HasValue && x.UserId != user)) &&
                ((!type.HasValue) || (type.HasValue && x.ObjectTypeId == type))
                ).ToList();
            foreach (var change in changes)
            {
                // Rows without an object type are skipped, since TargetType is cast from that
                // value.
                if (change.ObjectTypeId.HasValue)
                {
                    // ActivityCode.Value throws if the code is null, while a missing IntObjectId
                    // becomes 0.
                    var act = new DataActivity()
                    {
                        User = change.UserId,
                        ActivityTipe = (DataActivityType)(change.ActivityCode.Value),
                        TargetId = (int)change.IntObjectId.GetValueOrDefault(),
                        TargetType = (ObjectType)(change.ObjectTypeId.Value),
                        Timestamp = change.TimeStamp,
                        TargetItem = change.ChangeData
                    };
                    result.Add(act);
                }
            }
            return result;
        }
    }
}

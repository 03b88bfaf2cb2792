/*
 * Declares the activity log the controllers write to. Each entry carries the acting user's Guid, a
 * short activity code and object type, an optional message, an object Guid and a numeric object
 * Id.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using DbActivityLog = OBLAVIK.Melletor.GasAnalyserManager.DataAccess.ChangesLog;
using DbActivityLogType = OBLAVIK.Melletor.GasAnalyserManager.DataAccess.ActivityCodes;
using DbActivityObjectType = OBLAVIK.Melletor.GasAnalyserManager.DataAccess.ObjectTypes;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public interface IActivityLogger
    {
        /// <summary>
        /// When objectId is left out it is int.MaxValue, widened to long.
        /// </summary>
        void Log(Guid userId, short activityCode, string message, short objectType, Guid objectGuid, long objectId = int.MaxValue);

        /// <summary>
        /// Also carries change data of any type; the technician controller passes entity rows,
        /// request bodies and plain int Ids here.
        /// </summary>
        void Log<T>(
            Guid userId,
            short activityCode,
            string message,
            short objectType,
            Guid objectGuid,
            T changedata,
            long objectId = int.MaxValue);
    }
}

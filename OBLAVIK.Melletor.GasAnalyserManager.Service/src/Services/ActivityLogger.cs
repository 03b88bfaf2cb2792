/*
 * Records user activity as one ChangesLog row per call, saved to the database at once through the
 * injected context. Both overloads fill the same fields, and the generic one also stores a JSON
 * copy of a change payload. The default objectId of int.MaxValue means no integer id and is stored
 * as null, so that exact value cannot be logged as a real id.
 */
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class ActivityLogger:IActivityLogger
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;

        public ActivityLogger(OBLAVIKGasAnalyserManagerContext db)
        {
            this.db = db;
        }

        public void Log(Guid userId, short activityCode,string message, short objectType, Guid objectGuid, long objectId = int.MaxValue)
        {
            ChangesLog iLog = new ChangesLog
            {
                UserId = userId,
                TimeStamp = DateTime.Now,
                ActivityCode = activityCode,
                ObjectTypeId = objectType,
                GuidObjectId = objectGuid,
                IntObjectId = objectId == int.MaxValue ? null : (long?)objectId,
                Message = string.IsNullOrEmpty(message) ? null : message
            };

            db.ChangesLog.Add(iLog);
            db.SaveChanges();
        }

        /// <summary>
        /// Unlike the first overload, an empty objectGuid is stored as null here, and changedata is
        /// serialized with Json.NET default settings into ChangeData.
        /// </summary>
        public void Log<T>(Guid userId, short activityCode,string message, short objectType,Guid objectGuid, T changedata, long objectId = int.MaxValue)
        {
            ChangesLog iLog = new ChangesLog
            {
                UserId = userId,
                TimeStamp = DateTime.Now,
                ActivityCode = activityCode,
                ObjectTypeId = objectType,
                GuidObjectId = objectGuid == Guid.Empty ? null : (Guid?)objectGuid,
                IntObjectId = objectId == int.MaxValue ? null : (long?)objectId,                
                Message = string.IsNullOrEmpty(message) ? null : message,
                ChangeData = JsonConvert.SerializeObject(changedata)
            };

            db.ChangesLog.Add(iLog);
            db.SaveChanges();
        }
    }
}

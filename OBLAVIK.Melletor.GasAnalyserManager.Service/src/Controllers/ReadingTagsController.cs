/*
 * Serves reading tag types and records tag activities over HTTP. Tag types come from the injected
 * ITagTypes provider, either all of them or the one matching an id. Creating a tag activity first
 * stores a TagActivities row. Its generated key is then used to add one Tags row per submitted
 * tag, built by CreateTag, and to link the listed ReadingMaster rows to that activity, all inside
 * one transaction.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ReadingTagsController : Controller
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private ILogger logger;
        private ITagTypes tagTypes;

        public ReadingTagsController(OBLAVIKGasAnalyserManagerContext context, ILogger<ReadingTagsController> logging, ITagTypes types)
        {
            db = context;
            logger = logging;
            tagTypes = types;
        }

        [HttpGet("TagTypes/{id?}")]
        public ActionResult<ReadingTagTypeCollection> GetTagTypes(int? id)
        {
            // With no id, the whole provider collection is returned; with an id, the match is
            // wrapped in a new collection so both routes give the same shape.
            if (!id.HasValue)
            return tagTypes.GetAllTagTypes();

            ReadingTagTypeCollection result = new ReadingTagTypeCollection();
            result.Add(tagTypes.GetAllTagTypes().Find(c => c.Id == id));

            return result;
        }

        [HttpPost("TagActivity/Create")]
        public async Task<ActionResult<int>> CreateTagActivity([FromBody]ReadingTagActivity activity)
        {
            try
            {
                TagActivities dbactivity = new TagActivities()
                {
                    TimeStamp = activity.TimeStamp,
                    InstrumentId = activity.InstrumentId,
                    SiteId = activity.SiteId
                };

                // The first save must run before tags and readings are linked, because it fills in
                // dbactivity.Id. Leaving this block without reaching Commit, including on an
                // exception, rolls back the activity row as well.
                using (var transaction = await db.Database.BeginTransactionAsync())
                {
                    db.TagActivities.Add(dbactivity);
                    int result = await db.SaveChangesAsync();

                    if (result < 0)
                        return BadRequest("Failed to save tag activity");

                    foreach(ReadingTag tag in activity.Tags)
                    {
                        db.Tags.Add(CreateTag(dbactivity.Id, tag));
                    }

                    // Only readings whose Id appears in TaggedReadingsIds are loaded and relinked;
                    // ids with no matching row are ignored.
                    var readings = await db.ReadingMaster.Where(x => activity.TaggedReadingsIds.Contains(x.Id)).ToListAsync();
                    foreach(ReadingMaster reading in readings)
                    {
                        reading.TagActivity = dbactivity.Id;
                    }

                    // The count covers the new tags plus the changed readings, e.g. 2 tags and 3
                    // relinked readings give 5.
                    result = await db.SaveChangesAsync();
                    transaction.Commit();
                    return Ok(result);
                }
            }
            catch(Exception ex)
            {
                // Any failure, including a value CreateTag cannot convert, reaches the client as a
                // 400 carrying the exception message.
                return BadRequest(ex.Message);
            }
        }

        private Tags CreateTag(int activityid, ReadingTag rtag)
        {
            Tags tag = new Tags()
            {
                TagActivity = activityid,
                TagDataType = rtag.TagType.Id
            };

            switch (rtag.TagType.Type)
            {
                case ReadingTagDataType.Text:
                    tag.StringValue = Convert.ToString(rtag.Value);
                    break;
                case ReadingTagDataType.Float:
                    // Float values pass through single precision before being stored as double, so
                    // 0.1 is saved as about 0.10000000149.
                    tag.NumberValue = Convert.ToDouble(Convert.ToSingle(rtag.Value));
                    break;
                case ReadingTagDataType.Int:
                // Int and Option tags share IntValue; Convert.ToInt32 rounds fractional numbers to
                // even, so 2.5 becomes 2.
                case ReadingTagDataType.Option:
                    tag.IntValue = Convert.ToInt32(rtag.Value);
                    break;
                default:
                    tag.StringValue = Convert.ToString(rtag.Value);
                    break;
            }

            return tag;
        }
    }
}

/*
 * Serves sampling routes over HTTP: a route is a master row with detail rows, and each detail
 * names a top-level group, an optional second-level group and an optional sample point. Reads and
 * the resolve action skip masters whose TimeDeletedUtc is set, and deletion only stamps that
 * field. Create, update and delete read the caller's Guid from the "user_id" claim, save through
 * the injected context and write an audit entry only when the save reports affected rows.
 * ResolveRouteAsync turns a route's details into a tree of top-level groups, second-level groups
 * and sample points, loading points through ISamplePointAccess.
 */
using System.Data;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using OpenIddict.Validation.AspNetCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using SamplingRoute = OBLAVIK.Melletor.GasAnalyserManager.Data.SamplingRoute;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization.Policy;
namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers {
	[Route("api/[controller]")]
	[ApiController]
	public class RoutesController : ControllerBase {
		private readonly OBLAVIKGasAnalyserManagerContext db;
		private IActivityLogger auditLogger;
		private readonly ISamplePointAccess spAccess;
		public RoutesController(OBLAVIKGasAnalyserManagerContext db, IActivityLogger auditLog, ISamplePointAccess spAccess) {
			this.db = db;
			this.auditLogger = auditLog;
			this.spAccess = spAccess;
		}
		/// <summary>
		/// With no id, every non-deleted route is returned; with an id, the list holds that route
		/// or is empty. getMembers is bound from the query, and unless it is true, List is not
		/// filled.
		/// </summary>
		[HttpGet("{id?}")]
		public async Task<ActionResult<List<SamplingRoute>>> GetRoutesAsync(int? id, bool getMembers) {
			IEnumerable<SamplePointCollectionsMaster> records = await db.SamplePointCollectionsMaster
				.Include(x => x.SamplePointCollectionsDetails)
				.Where(route => (id == null || route.Id == id) && route.TimeDeletedUtc.HasValue == false).ToListAsync();
			var ret = new List<SamplingRoute>();
			foreach (var rec in records) {
				var item = new SamplingRoute {
					Id = rec.Id,
					Name = rec.Name,
					TimeCreatedUTC = rec.TimeCreatedUtc,
					TimeModifiedUTC = rec.TimeModifiedUtc
				};
				ret.Add(item);
				if (getMembers) {
					item.List = new ObservableCollection<RouteItem>();
					foreach (var d in rec.SamplePointCollectionsDetails) {
						var detail = new RouteItem {
							Id = d.Id,
							Order = d.Order,
							TopLevelGroupId = d.TopLevelGroupId,
							SecondLevelGroupId = d.SecondLevelGroupId,
							SamplePointId = d.SamplePointId
						};
						item.List.Add(detail);
					}
				}
			}
			return ret;
		}
		[Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
		[HttpPost]
		public async Task<ActionResult<int>> CreateAsync([FromBody] SamplingRoute newRoute) {
			IEnumerable<Claim> claims = ControllerContext.HttpContext.User.Claims;
			// The claim is parsed before the try block, so a missing or malformed "user_id" throws
			// instead of producing a BadRequest.
			var user_id = Guid.Parse(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
			try {
				if (newRoute == null || newRoute.List == null) {
					return BadRequest("New route data not specified");
				}
				if (newRoute.Id != 0) {
					return BadRequest("New route must have an Id of 0");
				}
				if (string.IsNullOrEmpty(newRoute.Name)) {
					return BadRequest("New route must specify a Name");
				}
				// Only non-deleted routes take part in the name check, so a soft-deleted route's
				// name can be reused.
				List<int> current = await db.SamplePointCollectionsMaster
					.Where(route => route.Name == newRoute.Name && route.TimeDeletedUtc == null)
					.Select(route => route.Id).ToListAsync();
				if (current.Count > 0) {
					return BadRequest("Cannot create a Route with the same name as an existing Route");
				}
				SamplePointCollectionsMaster dbRec = new SamplePointCollectionsMaster {
					Name = newRoute.Name,
					TimeCreatedUtc = DateTime.UtcNow
				};
				// Details are attached through the navigation collection without a CollectionId,
				// so the foreign key is set when the master is saved.
				foreach (RouteItem item in newRoute.List) {
					var collectionDetailRow = new SamplePointCollectionsDetails() {
						Order = item.Order,
						TopLevelGroupId = item.TopLevelGroupId,
						SecondLevelGroupId = item.SecondLevelGroupId,
						SamplePointId = item.SamplePointId
					};
					dbRec.SamplePointCollectionsDetails.Add(collectionDetailRow);
				}
				this.db.SamplePointCollectionsMaster.Add(dbRec);
				var affected = await this.db.SaveChangesAsync();
				if (affected > 0) {
					auditLogger.Log(user_id, ActivityCodes.Create, null, ObjectTypes.Route, Guid.Empty, dbRec, dbRec.Id);
				}
				// Returns the new route's key, which is read after SaveChangesAsync has filled it
				// in.
				return dbRec.Id;
			} catch (Exception ex) {
				// Any failure inside the try, including a failed save, becomes a 400 carrying the
				// exception message.
				return BadRequest(ex.Message);
			}
		}
		[Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
		[HttpPut]
		public async Task<ActionResult<int>> UpdateAsync([FromBody] SamplingRoute editedRoute) {
			IEnumerable<Claim> claims = ControllerContext.HttpContext.User.Claims;
			var user_id = Guid.Parse(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
			if (editedRoute.Id == 0) {
				return BadRequest("Update Route must have an Id that isn't 0");
			}
			List<SamplePointCollectionsMaster> records = await db.SamplePointCollectionsMaster
				.Include(x => x.SamplePointCollectionsDetails)
				.Where(record => record.Id == editedRoute.Id).ToListAsync();
			// First throws when no row has this Id. This query does not filter on TimeDeletedUtc,
			// so a soft-deleted route can still be edited.
			SamplePointCollectionsMaster dbRec = records.First();
			dbRec.Name = editedRoute.Name;
			dbRec.TimeModifiedUtc = DateTime.UtcNow;
			// Every existing detail is marked for removal and the submitted list is inserted as
			// new rows, so members are replaced wholesale and old detail Ids are not kept.
			var removeList = new List<SamplePointCollectionsDetails>();
			foreach (var item in dbRec.SamplePointCollectionsDetails) {
				removeList.Add(item);
			}
			db.SamplePointCollectionsDetails.RemoveRange(removeList);
			foreach (RouteItem item in editedRoute.List) {
				var collectionDetailRow = new SamplePointCollectionsDetails() {
					CollectionId = editedRoute.Id,
					Order = item.Order,
					TopLevelGroupId = item.TopLevelGroupId,
					SecondLevelGroupId = item.SecondLevelGroupId,
					SamplePointId = item.SamplePointId
				};
				dbRec.SamplePointCollectionsDetails.Add(collectionDetailRow);
			}
			// affected counts every changed row, not the route. For example, a route with 3 old
			// details and 2 new ones gives 1 + 3 + 2 = 6.
			var affected = await this.db.SaveChangesAsync();
			if (affected > 0) {
				// The audit entry records the submitted route object, not the saved entity.
				auditLogger.Log(user_id, ActivityCodes.Update, null, ObjectTypes.Route, Guid.Empty, editedRoute, editedRoute.Id);
			}
			return affected;
		}
		[Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
		[HttpDelete("{id}")]
		public async Task<ActionResult<int>> DeleteAsync(int id) {
			IEnumerable<Claim> claims = ControllerContext.HttpContext.User.Claims;
			var user = Guid.Parse(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);
			List<SamplePointCollectionsMaster> records = await db.SamplePointCollectionsMaster
				.Where(record => record.Id == id).ToListAsync();
			SamplePointCollectionsMaster dbRec = records.First();
			dbRec.TimeDeletedUtc = DateTime.UtcNow;
			var affected = await this.db.SaveChangesAsync();
			if (affected > 0) {
				auditLogger.Log(user, ActivityCodes.Delete, null, ObjectTypes.Route, Guid.Empty, id, id);
			}
			return affected;
		}
		[HttpGet("Resolved/{id}")]
		public async Task<ActionResult<TopLevelGroupList>> ResolveRouteAsync(int id) {
			IEnumerable<SamplePointCollectionsMaster> records = await db.SamplePointCollectionsMaster
				.Include(x => x.SamplePointCollectionsDetails)
				.Where(route => route.Id == id && route.TimeDeletedUtc.HasValue == false).ToListAsync();
			TopLevelGroupList tlgList = new TopLevelGroupList();
			// First throws when the route does not exist or is soft-deleted.
			ICollection<SamplePointCollectionsDetails> routeTables = records.First().SamplePointCollectionsDetails;
			foreach (var route in routeTables) {
				TopLevelGroup tlg = null;
				// Details that share a top-level group reuse the node built for an earlier detail,
				// so each group appears once in tlgList.
				tlg = tlgList.FirstOrDefault(i => i.Id == route.TopLevelGroupId);
				if (tlg == null) {
					var dbtlg = db.TopLevelGroups.Find(route.TopLevelGroupId);
					 tlg = new TopLevelGroup {
						Id = dbtlg.Id,
						Name = dbtlg.Name,
						Groups = new SecondLevelGroupList(),
					 };
					// SiteQuestions holds JSON that is deserialized into the group's questions. A
					// null column leaves Questions null.
					List<Question> ql = dbtlg.SiteQuestions == null ? null : JsonConvert.DeserializeObject<List<Question>>(dbtlg.SiteQuestions,new JsonSerializerSettings{ NullValueHandling = NullValueHandling.Ignore });
					tlg.Questions = ql;
					tlgList.Add(tlg);
				}
				SecondLevelGroup slg;
				// Example: details (T1,S2,P7) and (T1,S2,P9) produce one T1 node holding one S2
				// node with points P7 and P9.
				if (route.SecondLevelGroupId.HasValue) {
					slg = tlg.Groups.FirstOrDefault(g => g.Id == route.SecondLevelGroupId);
					if (slg == null) {
						var dbG = db.SecondLevelGroups.Find(route.SecondLevelGroupId);
						slg = new SecondLevelGroup {
							ParentId = tlg.Id,
							Id = dbG.Id, 
							Name = dbG.Name
						};
						tlg.Groups.Add(slg);
					}
				} else {
					// A detail with no second-level group adds a node for each second-level group
					// under the top-level group, each with all of its sample points.
					var dbSlgList = db.SecondLevelGroups.Where(searchslg => searchslg.TopLevelGroupId == tlg.Id)
						.ToList();
					foreach (var searchDb in dbSlgList) {
						slg = new SecondLevelGroup {
							ParentId = tlg.Id,
							Id = searchDb.Id,
							Name = searchDb.Name
						};
						tlg.Groups.Add(slg);
						SamplePointCollection sps = await spAccess.GetSamplePointsAsync(tlg.Id, slg.Id);
						slg.SamplePoints = sps;
					}
					// Skips the sample-point step, which needs a single slg chosen above.
					continue;
				}
				// With a point, that one point is appended to whatever the group already holds.
				// Without one, the group's points are replaced by all points of that group, so a
				// later (T1,S2,null) detail overrides P7 and P9 from the example.
				if (route.SamplePointId.HasValue) {
					SamplePointCollection point = await spAccess.GetSamplePointsAsync(new int[] { route.SamplePointId.Value });
					if (slg.SamplePoints == null) {
						slg.SamplePoints = new SamplePointCollection();
					}
					slg.SamplePoints.AddRange(point);
				} else {
					slg.SamplePoints = await spAccess.GetSamplePointsAsync(slg.ParentId, slg.Id);
				}
			}
			return tlgList;
		}
	}
}

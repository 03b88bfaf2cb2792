/*
 * Declares asynchronous lookup and creation of sample points, found by site and group, by a set of
 * ids, or by site and labels.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface ISamplePointAccess
	{
		/// <summary>
		/// Both filters are nullable, so a caller may pass either, both or neither.
		/// </summary>
		Task<SamplePointCollection> GetSamplePointsAsync(int? siteId, int? groupId);

		Task<bool> IsExistsSamplePointsAsync(int? siteId, int? groupId);

		Task<SamplePointCollection> GetSamplePointsAsync(int[] samplePointIds);

		Task<SamplePointCollection> GetSamplePointsAsync(int? siteId, string[] labels);

		/// <summary>
		/// This member alone is synchronous.
		/// </summary>
		SamplePoint GetNoID();

		Task<SamplePoints> CreateSamplePointAsync(SamplePoint newSamplePoint);
	}
}

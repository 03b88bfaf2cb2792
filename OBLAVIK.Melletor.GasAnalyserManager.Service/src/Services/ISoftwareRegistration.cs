/*
 * Declares one parameterless Update operation that returns nothing, so callers pass no data in and
 * get no result or status back.
 */
using Newtonsoft.Json;
using OBLAVIK.Software.Management.Client;
using OBLAVIK.Software.Management.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using System.Runtime.Caching;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface ISoftwareRegistration
	{
		void Update();
	}
}

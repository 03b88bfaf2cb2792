/*
 * Declares read access to gas component records: one looked up by integer id, or all of them
 * returned as a list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface IGasComponents
	{
		GasComponent GetGasComponent(int id);
		List<GasComponent> GetAllGasComponents();
	}
}

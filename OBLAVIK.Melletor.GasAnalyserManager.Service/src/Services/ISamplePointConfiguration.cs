/*
 * Declares read access to sample point property definitions, fetched one at a time by integer id
 * or all together as a list.
 */
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface ISamplePointConfiguration
	{
		SamplePointProperty GetSamplePointPropertyType(int id);
		List<SamplePointProperty> GetAllSamplePointProperties();
	}
}

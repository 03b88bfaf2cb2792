/*
 * Declares read access to UoM records from the DataAccess namespace, one by integer id or all as a
 * list.
 */
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface IUoMComponents
	{
		DataAccess.UoM GetUoMComponent(int id);
		List<DataAccess.UoM> GetAllUoMComponents();
	}
}

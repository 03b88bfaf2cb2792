/*
 * Declares a single lookup that turns a value type name string into a ReadingStringValueTypes
 * object.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Runtime.Caching;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface IStringValueTypeCache
	{
		ReadingStringValueTypes GetOrCreate(string valueTypeName);
	}
}

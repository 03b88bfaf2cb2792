/*
 * Declares read access to reading tag types, either the whole set as a ReadingTagTypeCollection or
 * a single entry by integer id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System.Runtime.Caching;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface ITagTypes
	{
		ReadingTagTypeCollection GetAllTagTypes();

		ReadingTagType GetTagType(int id);
	}
}

/*
 * Describes a configuration holding its settings in a string-keyed dictionary, persisted through
 * Save.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	public interface ISaveableConfiguration
	{
		void Save();

		Dictionary<string, object> Settings
		{
			get; set;
		}
	}
}

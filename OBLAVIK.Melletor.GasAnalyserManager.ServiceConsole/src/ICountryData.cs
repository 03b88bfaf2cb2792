/*
 * Looks up countries: the whole list, or one by its numeric code.
 */
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole
{
    public interface ICountryData
    {
        List<Country> AllCountries { get; }

        Country FindCountry(int countryCode);
    }
}

/*
 * Declares an internal pair of string-to-string methods that encode and decode a password value.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	interface IUserManager
	{
		string DecodePW(string value);
		string EncodePW(string value);
	}
}

/*
 * Declares turning email credentials into a stored string and decoding that string back.
 */
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using Microsoft.AspNetCore.DataProtection;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public interface IEmailManager
    {
        string SaveCredentials(EmailCredentials email);

        EmailCredentials DecodeCredentials(string value);
    }
}

/*
 * Turns email credentials into a JSON string and back, with the password encrypted through ASP.NET
 * Core Data Protection under the purpose EmailManager.v1. DecodeCredentials can only decrypt
 * passwords protected under that same purpose and key ring.
 */
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class EmailManager : IEmailManager
    {
        private IDataProtector _protector;

        public EmailManager(IDataProtectionProvider provider)
        {
            _protector = provider.CreateProtector("EmailManager.v1");
        }

        public EmailCredentials DecodeCredentials(string value)
        {
            var returnObj = JsonConvert.DeserializeObject<EmailCredentials>(value);
            returnObj.Password = _protector.Unprotect(returnObj.Password);
            return returnObj;
        }

        public string SaveCredentials(EmailCredentials email)
        {
            var x = email.Password;
            // The caller's object is changed in place: after this call its Password holds the
            // protected form.
            email.Password = _protector.Protect(x);
            var jsonEmail = JsonConvert.SerializeObject(email, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            return jsonEmail;
        }
    }
}

/*
 * Encrypts and decrypts password strings with AESGCM.SimpleEncrypt and SimpleDecrypt, using the
 * 32-byte key held in this class. A value encoded here decodes only with that same key.
 */
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class UserManager : IUserManager
    {
        // Placeholder: supply the real 32-byte key.
        private byte[] Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public string DecodePW(string value)
        {
           return AESGCM.SimpleDecrypt(value, this.Key);
        }
        public string EncodePW(string value)
        {
            return AESGCM.SimpleEncrypt(value, this.Key);
        }
    }
}

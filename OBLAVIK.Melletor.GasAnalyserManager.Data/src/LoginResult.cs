/*
 * Holds the outcomes of registration and login: an id, a success flag and a message, with login
 * also returning a token.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class RegistrationResult
    {
        public Guid Id { get; set; }
        public bool Result { get; set; }
        public string Message { get; set; }
    }

    public class LoginResult
    {
        public Guid Id { get; set; }
        public string Token { get; set; }
        public bool Result { get; set; }
        public string Message { get; set; }
    }
}

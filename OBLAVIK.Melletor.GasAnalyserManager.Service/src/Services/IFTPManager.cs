using FluentFTP;
using FluentFTP.Exceptions;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    /// <summary>
    /// Gestion des paramètres d'upload FTP/SFTP
    /// </summary>
    public interface IFTPManager
    {
        /// <summary>
        /// Test si un upload est autorisé (si les connexions ont été correctement validées et mise en protected).
        /// </summary>
        /// <returns>Etat</returns>
        (bool result, string message) CanUpload();

        /// <summary>
        /// Test la validité des informations de connexion.
        /// Enregistre les dernières informations de connexion valides.
        /// </summary>
        /// <param name="cred">Paramètre de connexion (déjà décodés)</param>
        /// <returns>Etat</returns>
        (bool result, string message) TestCredentials(UploadCredentials cred);
        
        /// <summary>
        /// Charge des informations de connexion (déjà décodés), et test leur validité si nécessaire.
        /// </summary>
        /// <param name="config">Paramètres de connexion</param>
        void LoadCredentials(string config);

        /// <summary>
        /// Converti des informations de connexion en chaine encodée.
        /// </summary>
        /// <param name="cred">paramètres</param>
        /// <returns>Valeur formatée puis encodée</returns>
        string SaveCredentials(UploadCredentials cred);

        /// <summary>
        /// Upload un fichier vers le dossier distant.
        /// </summary>
        /// <param name="data">Données sur les fichiers à uploader</param>
        /// <returns>Status du transfer</returns>
        Task<(bool result, string message)> UploadFile(UploadFileData data);

        /// <summary>
        /// Takes the string form of the connection settings and returns UploadCredentials. It pairs
        /// with SaveCredentials, which turns UploadCredentials into an encoded string.
        /// LoadCredentials also takes a string and is described as receiving settings that are
        /// already decoded. Keep the three string formats consistent when changing any one of them.
        /// </summary>
        UploadCredentials DecodeCredentials(string stringValue);
    }
}

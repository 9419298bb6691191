/*
 * Runs a one-shot updater for the main application installed in the same folder. Main reads a
 * connection string from that application's config file and reads the target version number from a
 * parameters table. It then compares that number with the installed executable's product version.
 * When an update is due, DescargarZipAPI downloads that version's zip over HTTP and ExtractZipFile
 * unpacks it into the folder, replacing existing files. ExtractZipFile sets the static
 * RegistrarDLL flag when the archive holds the library, and Main reads that flag afterwards to run
 * the registration batch file. EstaDentroDe keeps extracted entries, and the files Descargar
 * downloads, inside the target folder.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;

namespace JalbeDex
{
    internal class Program
    {
        /// <summary>
        /// Only ExtractZipFile sets this, while it scans entries, and Main reads it after the
        /// download. Extraction must therefore finish before the registration check. Nothing resets
        /// it during a run.
        /// </summary>
        private static bool RegistrarDLL = false;
        /// <summary>
        /// The folder of this executable. The config lookup, the version check, the downloads and
        /// the extraction all resolve paths against it.
        /// </summary>
        private static string AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Runs the download and extraction for the fixed version 301. It does no config, database
        /// or installed-version check, and it never registers the library.
        /// </summary>
        static void MainTest(string[] args)
        {
            Funciones.write("", true);
            Funciones.write("********************** JalbeDex: RUN **********************", true);
            int version = 301;
            Funciones.write("---------------------- Iniciando proceso de actualización del sistema ----------------------", true);
            DescargarZipAPI(version.ToString());
            Funciones.write("********************** JalbeDex: END **********************", true);
            Funciones.close();
        }

        private static void Main(string[] args)
        {
            // The assembly version is used only to label the log banner.
            string info = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            Funciones.write("", true);
            Funciones.write("********************** JalbeDex (" + info + "): RUN **********************", true);
            string connectionString = GetConnectionString();
            // An empty string here covers a missing config file, a missing entry and a read error,
            // because GetConnectionString logs each case and returns empty.
            if (string.IsNullOrEmpty(connectionString))
            {
                Funciones.write("No se puede acceder a la parametría del sistema. Proceso de actualización cancelado", true);
            }
            else
            {
                int version;
                // An empty or non-numeric database value fails TryParse. Like a false version
                // check, it ends the run without starting the update.
                if (Int32.TryParse(GetVersion(connectionString), out version) && CheckActualVersion(version))
                {
                    Funciones.write("---------------------- Iniciando proceso de actualización del sistema ----------------------", true);
                    DescargarZipAPI(version.ToString());
                    // The flag is true only if the extracted archive contained the library. A
                    // failed download or extraction leaves it false.
                    if (RegistrarDLL)
                        Registrar();
                    Funciones.write("---------------------- Fin del proceso de actualización ----------------------", true);
                }
            }
            Funciones.write("********************** JalbeDex: END **********************", true);
            Funciones.close();

        }

        private static string GetConnectionString()
        {
            string strEVRALIXMarketConfig = Path.Combine(AppPath, "EVRALIXMarket.exe.config");
            string connectionString;
            if (File.Exists(strEVRALIXMarketConfig))
            {
                try
                {
                    // Opens the main executable's config file as a mapped configuration rather
                    // than this program's own config. If the file has no ConnDB entry, the indexer
                    // yields null, ToString throws, and the catch returns empty.
                    connectionString = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = strEVRALIXMarketConfig }, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ConnDB"].ToString();
                }
                catch (Exception ex)
                {
                    Funciones.write(string.Format("Se produjo un error al leer el archivo de configuración. Detalle: {0} - {1}", ex.Message, ex.InnerException), true);
                    connectionString = string.Empty;
                }
            }
            else
            {
                Funciones.write(string.Format("No se encuentra el archivo {0}", "EVRALIXMarket.exe.config"), true);
                return string.Empty;
            }
            return connectionString;
        }

        private static string GetVersion(string conn)
        {
            try
            {
                string version = string.Empty;
                using (SqlConnection connection = new SqlConnection(conn))
                {
                    // The query reads every row named VERSION.
                    SqlCommand select = new SqlCommand("SELECT * FROM Parametros WHERE Nombre = 'VERSION'", connection);
                    connection.Open();
                    SqlDataReader reader = select.ExecuteReader();
                    while (reader.Read())
                    {
                        // The loop keeps the last Valor it reads, so with several rows the last
                        // one wins and with none the result stays empty. The cast throws if Valor
                        // is DBNull or not a string, and the catch turns that into an empty
                        // result.
                        version = (string)reader["Valor"];
                    }
                    reader.Close();
                    connection.Close();
                }
                return version;
            }
            catch (Exception ex)
            {
                Funciones.write(string.Format("Se produjo un error al leer la parametría del sistema. Detalle: {0} - {1}", ex.Message, ex.InnerException), true);
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists the FTP folder named after the version and downloads every listed name into the
        /// application folder. Credentials come from this program's own appSettings. A single catch
        /// covers the whole loop, so the first failure stops the remaining files.
        /// </summary>
        static void Descargar(string Version)
        {
            // The version becomes a folder segment, so version 301 lists ".../301/", and each file
            // URL is that folder plus the listed name.
            string ftpUrl = "ftp://ftp.vendor.example/" + Version + "/";
            string ftpUserName = ConfigurationManager.AppSettings["FTP_USER"];
            string ftpPassword = ConfigurationManager.AppSettings["FTP_PASSWORD"];
            Funciones.write(string.Format("Abriendo conexión al FTP de EVRALIX..."), true);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
            request.EnableSsl = true;
            try
            {
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    Funciones.write(string.Format("Conexión al FTP de EVRALIX establecida..."), true);
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // Lee la respuesta y divide en un array
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            Funciones.write(string.Format("Buscando archivos de la versión {0}...", Version), true);
                            // Splits the listing on either line ending and drops empty lines, so a
                            // trailing newline adds no name.
                            string[] files = reader.ReadToEnd()
                                                   .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                            if (files.Length == 0)
                            {
                                Funciones.write(string.Format("No se encontraron archivos para descargar de la versión {0}.Proceso finalizado.", Version), true);
                            }
                            else
                            {
                                // Descarga cada archivo
                                foreach (string file in files)
                                {
                                    // Combining the name with the folder and normalising it
                                    // rejects names such as "..\x" that would land outside the
                                    // folder.
                                    if (!EstaDentroDe(AppPath, Path.Combine(AppPath, file)))
                                    {
                                        Funciones.write(string.Format("Se omite el archivo \"{0}\" porque su ruta queda fuera del directorio del sistema.", file), true);
                                        continue;
                                    }
                                    Funciones.write(string.Format("Descargando el archivo \"{0}\"...", file), true);
                                    var downloadRequest = (FtpWebRequest)WebRequest.Create(ftpUrl + file);
                                    downloadRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                                    downloadRequest.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                                    downloadRequest.EnableSsl = true;

                                    using (FtpWebResponse downloadResponse = (FtpWebResponse)downloadRequest.GetResponse())
                                    {
                                        using (Stream downloadResponseStream = downloadResponse.GetResponseStream())
                                        {
                                            using (FileStream fileStream = File.Create(Path.Combine(AppPath, file)))
                                            {
                                                // Copies in 1 KB chunks until Read returns 0 at the
                                                // end of the stream. File.Create truncates any
                                                // existing file first.
                                                byte[] buffer = new byte[1024];
                                                int bytesRead;
                                                while ((bytesRead = downloadResponseStream.Read(buffer, 0, buffer.Length)) > 0)
                                                {
                                                    fileStream.Write(buffer, 0, bytesRead);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    Funciones.write(string.Format("Cerrando la conexión al FTP de EVRALIX..."), true);
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                Funciones.write(string.Format("Se produjo un error. Detalle: {0} - {1}", ex.Message, ex.InnerException), true);
            }
        }

        /// <summary>
        /// Starts the batch file with the "runas" verb, which asks Windows for elevation, and
        /// neither waits for it nor checks its result. If the library file is absent, the method
        /// does nothing and logs nothing.
        /// </summary>
        static void Registrar()
        {
            string strRegisterEVRALIX = Path.Combine(AppPath, "RegisterEVRALIX.bat");
            string strCalreNo = Path.Combine(AppPath, "CalreNo.dll");
            if (File.Exists(strCalreNo))
            {
                if (File.Exists(strRegisterEVRALIX))
                {
                    Funciones.write(string.Format("Registrando la librería \"{0}\" con \"{1}\"...", Path.GetFileName(strCalreNo), Path.GetFileName(strRegisterEVRALIX)), true);
                    Process pro = new Process();
                    pro.StartInfo.FileName = strRegisterEVRALIX;
                    pro.StartInfo.Verb = "runas";
                    pro.Start();
                }
                else
                {
                    Funciones.write(string.Format("No se encuentra el archivo \"{0}\" en el directorio del sistema. Proceso cancelado", Path.GetFileName(strRegisterEVRALIX)), true);
                }
            }
        }

        /// <summary>
        /// Returns true to proceed when the executable is absent, when the versions are equal, or
        /// when the downloaded version is higher. It returns false only when the installed version
        /// is higher or parsing fails.
        /// </summary>
        static bool CheckActualVersion(int VersionDownload)
        {
            string strEVRALIXMarket = Path.Combine(AppPath, "EVRALIXMarket.exe");
            if (File.Exists(strEVRALIXMarket))
            {
                FileVersionInfo FVI = FileVersionInfo.GetVersionInfo(strEVRALIXMarket);
                try
                {
                    // The stored version holds one digit a part (301 is 3.0.1); both are compared
                    // part by part, since joining the installed parts as digits puts 2.10 after 3.0.1.
                    Version ActualVersion = new Version(FVI.ProductVersion);
                    // 301 becomes "3.0.1". A single digit such as 7 gives "7", which Version
                    // rejects because it has no minor part, so the catch returns false.
                    Version DownloadVersion = new Version(string.Join(".", VersionDownload.ToString().ToCharArray()));
                    if (DownloadVersion == ActualVersion)
                    {
                        // Update
                        return true;
                    }
                    else if (DownloadVersion <= ActualVersion)
                    {
                        Funciones.write(string.Format("La versión actual ({0}) de EVRALIXMarket es superior a la disponible en la descarga ({1}). Proceso finalizado.", ActualVersion.ToString(), VersionDownload.ToString()), true);
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                catch (System.Exception ex)
                {
                    Funciones.write(string.Format("Error al comprobar la versión actual({0}) de EVRALIXMarket. Detalle:\"{1}\" - \"{2}\"...", FVI.FileVersion, ex.Message, ex.InnerException), true);
                    return false;
                }
            }
            else
            {
                // First time install
                return true;
            }
        }

        /// <summary>
        /// Lists the FTP root and downloads only the entry named exactly version + ".zip", for
        /// example "301.zip", then extracts it into the application folder. Other names are
        /// ignored, and nothing is logged when no name matches.
        /// </summary>
        static void DescargarZipFTP(string Version)
        {
            string ftpUrl = "ftp://ftp.vendor.example/";
            string ftpUserName = ConfigurationManager.AppSettings["FTP_USER"];
            string ftpPassword = ConfigurationManager.AppSettings["FTP_PASSWORD"];
            Funciones.write(string.Format("Abriendo conexión al FTP de EVRALIX..."), true);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUrl);
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
            request.EnableSsl = true;
            try
            {
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    Funciones.write(string.Format("Conexión al FTP de EVRALIX establecida..."), true);
                    using (Stream responseStream = response.GetResponseStream())
                    {

                        // Lee la respuesta y divide en un array
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            Funciones.write(string.Format("Buscando archivos de la versión {0}...", Version), true);
                            string[] files = reader.ReadToEnd()
                                                   .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                            if (files.Length == 0)
                            {
                                Funciones.write(string.Format("No se encontró el archivo de la versión {0}.Proceso finalizado.", Version), true);
                            }
                            else
                            {
                                // Descarga cada archivo
                                foreach (string file in files)
                                {
                                    // The comparison is ordinal and case-sensitive, so "301.ZIP"
                                    // is skipped.
                                    if ((file == (Version + ".zip")))
                                    {
                                        Funciones.write(string.Format("Descargando el archivo \"{0}\"...", file), true);
                                        var downloadRequest = (FtpWebRequest)WebRequest.Create(ftpUrl + file);
                                        downloadRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                                        downloadRequest.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                                        downloadRequest.EnableSsl = true;

                                        using (FtpWebResponse downloadResponse = (FtpWebResponse)downloadRequest.GetResponse())
                                        {
                                            using (Stream downloadResponseStream = downloadResponse.GetResponseStream())
                                            {
                                                using (FileStream fileStream = File.Create(Path.Combine(AppPath, file)))
                                                {
                                                    byte[] buffer = new byte[1024];
                                                    int bytesRead;
                                                    while ((bytesRead = downloadResponseStream.Read(buffer, 0, buffer.Length)) > 0)
                                                    {
                                                        fileStream.Write(buffer, 0, bytesRead);
                                                    }
                                                }
                                            }
                                        }

                                        Funciones.write(string.Format("Descomprimiendo el archivo \"{0}\"...", file), true);
                                        string zipFilePath = Path.Combine(AppPath, file);
                                        string extractPath = AppPath;

                                        // ExtractZipFile deletes the archive itself once every
                                        // entry is extracted.
                                        ExtractZipFile(zipFilePath, extractPath);
                                        Funciones.write(string.Format("Se descomprimió el archivo \"{0}\"...", file), true);

                                        // Eliminar el archivo ZIP
                                        if (File.Exists(zipFilePath))
                                        {
                                            File.Delete(zipFilePath);
                                            Funciones.write(string.Format("Se eliminó el archivo \"{0}\"...", file));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Funciones.write(string.Format("Se produjo un error. Detalle: {0} - {1}", ex.Message, ex.InnerException), true);
            }
        }

        /// <summary>
        /// Fetches the zip from the UPDATE_URL setting, or from the built-in base when that setting
        /// is absent, with the version appended. Version 301 requests base + "301" and saves the
        /// result as "301.zip" in the application folder. Download and extraction errors, including
        /// one partway through the entries, are logged and swallowed, and the zip then stays on
        /// disk.
        /// </summary>
        static void DescargarZipAPI(string Version)
        {
            string destinationPath = Path.Combine(AppPath, Version + ".zip");
            // This reads this program's own appSettings, not the main application's config file.
            string downloadUrl = (ConfigurationManager.AppSettings["UPDATE_URL"] ?? "https://api.vendor.example/Update/market/") + Version;
            Funciones.write(string.Format("Conectandose con la API de EVRALIX..."), true);
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    webClient.DownloadFile(downloadUrl, destinationPath);
                    Funciones.write(string.Format("Se descargó el archivo \"{0}\"...", destinationPath), true);

                    ExtractZipFile(destinationPath, AppPath);
                }
                catch (Exception ex)
                {
                    Funciones.write(string.Format("Error al descargar el archivo \"{0}\" vía API. Detalle {1}", destinationPath, ex.Message), true);
                }
            }
        }
        /// <summary>
        /// Exceptions are not caught here, so they propagate to the caller, which stops at the
        /// first failing entry.
        /// </summary>
        static void ExtractZipFile(string zipFilePath, string extractPath)
        {
            Funciones.write(string.Format("Iniciando extracción de archivos de \"{0}\" en \"{1}\"...", zipFilePath, extractPath), true);
            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {

                    // Only an entry at the archive root with that exact, case-sensitive name sets
                    // the flag. It is set before the path check, so it is set even if that entry
                    // were skipped.
                    if (entry.FullName == "CalreNo.dll")
                    {
                        RegistrarDLL = true;
                    }

                    string entryPath = Path.Combine(extractPath, entry.FullName);
                    if (!EstaDentroDe(extractPath, entryPath))
                    {
                        Funciones.write(string.Format("Se omite \"{0}\" porque su ruta queda fuera de \"{1}\".", entry.FullName, extractPath), true);
                        continue;
                    }
                    Funciones.write(string.Format("Extrayendo \"{0}\"...", entryPath), true);
                    // Entries may sit in subfolders, and a folder's own entry has no file name.
                    Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    // Si el archivo existe se elimina y copia el nuevo
                    if (File.Exists(entryPath))
                    {
                        // ExtractToFile without the overwrite flag throws when the target exists,
                        // hence the delete first.
                        File.Delete(entryPath);
                    }
                    entry.ExtractToFile(entryPath);
                }
            }

            // Eliminar el archivo ZIP
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
                Funciones.write("El archivo " + Path.GetFileName(zipFilePath) + " ha sido eliminado.", true);
            }
        }

        private static bool EstaDentroDe(string basePath, string path)
        {
            // Appending the separator stops a sibling path such as "C:\app2\x" from matching the
            // base "C:\app". As a result, the base folder itself does not count as inside. The
            // comparison ignores case.
            string baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}

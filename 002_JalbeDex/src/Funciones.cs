/*
 * Logs messages to both the console and a daily log file beside the executable. The file is opened
 * once, when the class is first used, and every call shares it. Each write flushes the file. close
 * is meant to be the last call, because a write after it fails on the closed writer.
 */
using System;
using System.IO;
using System.Reflection;

namespace JalbeDex
{
    internal static class Funciones
    {
        /// <summary>
        /// The file name comes from getFecha, so all runs on the same day append to one file.
        /// </summary>
        private static StreamWriter logFile = File.AppendText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\JalbeDex_" + Funciones.getFecha() + ".log");

        public static void write(string mensaje, bool InsertarLineaVacia = true)
        {
            Funciones.write(mensaje, string.Empty, InsertarLineaVacia);
        }

        public static void write(string mensaje, string detalle, bool InsertarLineaVacia = true)
        {
            Console.WriteLine(mensaje + (string.IsNullOrEmpty(detalle) ? "" : " - " + detalle));
            if (InsertarLineaVacia)
                Console.WriteLine("");
            Funciones.logFile.Write("[{0} {1}]", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString());
            Funciones.logFile.Write(" {0}", mensaje);
            if (!"".Equals(detalle))
                Funciones.logFile.Write(" - {0}", detalle);
            Funciones.logFile.WriteLine("");
            if (InsertarLineaVacia)
                Funciones.logFile.WriteLine("");
            // Flushing after each entry keeps the log complete if the process ends abruptly.
            Funciones.logFile.Flush();
        }

        public static void close()
        {
            Funciones.logFile.Close();
        }

        public static string getFecha()
        {
            int day = DateTime.Now.Day;
            int month = DateTime.Now.Month;
            int year = DateTime.Now.Year;
            string fecha = year.ToString();
            if (month < 10)
                fecha = fecha + "0" + month.ToString();
            else
                fecha = fecha + month.ToString();
            // Month and day are padded to two digits, giving yyyyMMdd. For example, month 3 and
            // day 5 add "03" and "05" after the year.
            return day < 10 ? fecha + "0" + day.ToString() : fecha + day.ToString();
        }
    }
}

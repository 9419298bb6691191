using System;
using System.IO;
using System.Reflection;

namespace JalbeDex
{
    internal static class Funciones
    {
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
            Funciones.logFile.Write("[{0} {1}]", (object)DateTime.Now.ToShortDateString(), (object)DateTime.Now.ToShortTimeString());
            Funciones.logFile.Write(" {0}", (object)mensaje);
            if (!"".Equals(detalle))
                Funciones.logFile.Write(" - {0}", (object)detalle);
            Funciones.logFile.WriteLine("");
            if (InsertarLineaVacia)
                Funciones.logFile.WriteLine("");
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
            string str = "";
            string fecha = str + year.ToString();
            if (month < 10)
                fecha = fecha + "0" + month.ToString();
            else
                fecha = fecha + month.ToString();
            return day < 10 ? fecha + "0" + day.ToString() : fecha + day.ToString();
        }
    }
}

/*
 * Appends one timestamped line per call to a per-day text file beside the executing assembly.
 */
using System.IO;
using System.Reflection;


namespace CalreNo.Business
{
    public class Log : ILog
    {
        public void Logger(string Descripcion)
        {
            // AppendText creates the file when absent; the yyyyMMdd name starts a new file each
            // day.
            var sw = File.AppendText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), $"Log_{System.DateTime.Today:yyyyMMdd}.txt"));

            sw.WriteLine($"{System.DateTime.Now} {Descripcion}");
            sw.Close();
        }
    }
}

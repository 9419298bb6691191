/*
 * Contract for writing one free-text log message.
 */
namespace CalreNo.Business
{
    public interface ILog
    {
        void Logger(string Descripcion);
    } 
}

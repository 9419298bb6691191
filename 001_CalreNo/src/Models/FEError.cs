/*
 * Holds an error code with its message text.
 */
namespace CalreNo.Models
{
    public class FEError
    {
        public int Code { set; get; }
        public string Msg { set; get; }
    }
}

/*
 * Holds an event code with its message text.
 */
namespace CalreNo.Models
{
    public class FEEvent
    {
        public int Code { set; get; }
        public string Msg { set; get; }
    }
}

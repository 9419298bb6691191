/*
 * Request and reply shapes for the GetToken login, plus the usage record that GetToken may upload.
 */
using System;

namespace CalreNo.Models
{
    public class LoginApp
    {
        public string CUIT { set; get; }
        public string SysGUID { set; get; }
        public string Terminal { set; get; }
    }

    public class LoginReturn
    {
        public string Access_token { set; get; }
        /// <summary>
        /// Null means GetToken skips the usage report. A value is handed to LeerInfoUso to choose
        /// the usage record to send.
        /// </summary>
        public DateTime? Periodo { set; get; } 
    }

    public class InfoUso
    {
        public DateTime Periodo { set; get; }
        /// <summary>
        /// GetToken treats -1 as "nothing to send" and skips the upload.
        /// </summary>
        public int Movimientos { set; get; }
        public double Importe { set; get; }

    }

    public class TokenResult
    {
        public bool Result { set; get; }
        public string Message { set; get; }
    }
}

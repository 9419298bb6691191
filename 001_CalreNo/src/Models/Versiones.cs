/*
 * Reply shapes for listing versions, fetching one version's notes and receiving messages.
 */
using System;
using System.Collections.Generic;

namespace CalreNo.Models
{
    public class Versiones
    {
        public int Id { get; set; }
        public int SistemaId { get; set; }
        public string Version { get; set; }
        public DateTime Fecha { get; set; }
        public string Notas { get; set; }
    }

    public class VersionesResultado
    {
        /// <summary>
        /// Left null, not empty, when VersionesListar fails.
        /// </summary>
        public IEnumerable<VersionesNumero> Resultado { set; get; }

    }

    public class VersionesNumero
    {
        public string Version { get; set; }
    }

    public class MensajesResultado
    {
        /// <summary>
        /// Left null when Mensajes fails. When the request succeeds, the Id of each message builds
        /// its acknowledgement path.
        /// </summary>
        public IEnumerable<Mensajes> Resultado { set; get; }

    }

    public class Mensajes
    {
        public int Id { get; set; }
        public string Clave { get; set; }
        public string Descripcion { get; set; }
        public DateTime Fecha { get; set; }
    }
}

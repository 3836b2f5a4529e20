using recapweb.Models;

namespace recapweb.Interfaces
{
    /// <summary>
    /// Classe che contiene { codice di ritorno dell'esecuzione, id della collezione creata }
    /// </summary>
    public class outCreationalCollection : Response
    {
        /// <summary>
        /// Id della collezione creata
        /// </summary>
        public ulong collectionId { get; set; }
    }
}

/*
 * Maps ResultCode values to Italian error messages by their position in a fixed array.
 */
namespace recapweb.Interfaces
{
    public static class errorMsg_IT
    {
        /// <summary>
        /// Position is the key: the entry at index n is the message for ResultCode value n, and
        /// index 0 is empty. Inserting an entry in the middle shifts every later mapping. "Utente
        /// non trovato" appears at both index 4 and index 24.
        /// </summary>
        private static string[] errorList = new String[] {
            "",
            "Parametri invalidi",
            "Utente Disabilitato",
            "Utente non valido",
            "Utente non trovato",
            "Utente non abilitato",
            "Fallito numero massimo di inserimenti password",
            "Password errata",
            "Aggiornamento fallito",
            "Ruolo non trovato",
            "Account esistente",
            "Registrazione fallita",
            "Operazione fallita",
            "Indirizzo errato",
            "Indirizzo mail errato",
            "Numero telefonico errato",
            "Operazione non consentita",
            "Reset Password fallito",
            "Invio mail fallito",
            "Eccezione generica",
            "Violazione delle regole aziendali",
            "Ordinamento non riuscito",
            "Creazione storia non riuscita",
            "Email esistente",
            "Utente non trovato",
            "Recap non trovato",
            "Collection e Recap non trovati",
            "Collection e Recap esistenti",
            "Collection non trovata",
            "Collection non associata all'utente",
            "Utente contiene il carattare spazio"
        };

        /// <summary>
        /// A code outside 0 to 30 makes the indexing throw IndexOutOfRangeException. That exception
        /// is caught and turned into an empty string, the same text index 0 gives.
        /// </summary>
        public static string GetMessage(ResultCode ec)
        {

            try
            {
                return errorList[(int)ec];
            }
            catch (Exception)
            {
                return "";
            }

        }
    }
}

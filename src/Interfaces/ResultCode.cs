namespace recapweb.Interfaces
{
    /// <summary>
    /// Values are implicit and start at zero with Success, so each code's number depends on its
    /// position. Insert new codes only at the end, otherwise every following number shifts and
    /// clients or stored values that rely on the numbers will misread them.
    /// </summary>
    public enum ResultCode
    {
        /// <summary>
        /// esecuizione avvenuta con successo
        /// </summary>
        Success,
        /// <summary>
        /// un paramtereo richiesto non è nel formato corretto
        /// </summary>
        BadParameters,
        /// <summary>
        /// il login è disabilitato
        /// </summary>
        UserDisabled,
        /// <summary>
        /// login non valido controllare username e password
        /// </summary>
        InvalidUser,
        /// <summary>
        /// nessun user trovato
        /// </summary>
        UserNotFound,
        /// <summary>
        /// lo user non è abilitato ad accedere 
        /// </summary>
        UserNotEnabled,
        /// <summary>
        /// password errata per il numero massimo di volte, lo user viene disabilitato
        /// </summary>
        MaxPasswordRetry,
        /// <summary>
        /// password errata
        /// </summary>
        BadPassword,
        /// <summary>
        /// errore nell'update di un entità
        /// </summary>
        UpdateFailed,
        /// <summary>
        /// il ruolo richiesto non è stato trovato
        /// </summary>
        RoleNotFound,
        /// <summary>
        /// l'account esiste già
        /// </summary>
        AccountAlreadyExist,
        /// <summary>
        /// la registrazione è andata male
        /// </summary>
        RegistrationFailed,
        /// <summary>
        /// errore nell'esecuzione di un operazione
        /// </summary>
        OperationFailed,
        /// <summary>
        /// l'indirizzo non è nel formato corretto
        /// </summary>
        BadAddress,
        /// <summary>
        /// il mail è nel formato sbagliato
        /// </summary>
        BadMail,
        /// <summary>
        /// il numero di telefono non è nel formato corretto
        /// </summary>
        BadPhoneNumber,
        /// <summary>
        /// con questo stato l'azione richiesta non è ancora possibile
        /// </summary>
        ActionNotAllowed,
        /// <summary>
        /// il reset della password è andato male
        /// </summary>
        PasswordResetFailed,
        /// <summary>
        /// l'invio della mail è andata male
        /// </summary>
        SendMailFailed,
        /// <summary>
        /// eccezione generica all'interno di una transazione
        /// </summary>
        GenericException,
        /// <summary>
        /// violazione delle regole di business
        /// </summary>
        BusinessRuleViolation,
        /// <summary>
        /// errore inefase di sorting
        /// </summary>
        SortFailed,
        /// <summary>
        /// errore nella creazione di uno story
        /// </summary>
        StoryCreationFailed,
        /// <summary>
        /// mail già esistente nel sistema
        /// </summary>
        MailAddressAlreadyExist,
        /// <summary>
        /// cliente non valido
        /// </summary>
        CustomerNotFound,
        /// <summary>
        /// ricap inesistente
        /// </summary>
        RecapNotFound,
        /// <summary>
        /// ricap non presente nella collezione
        /// </summary>
        CollectionRecapNotFound,
        /// <summary>
        /// ricap già presente nella collezione
        /// </summary>
        CollectionRecapAlreadyExist,
        /// <summary>
        /// collezione non lacalizzata
        /// </summary>
        CollectionNotFound,
        /// <summary>
        /// Has no description of its own; its number is fixed by its position after
        /// CollectionNotFound.
        /// </summary>
        CollectionNotCustomer,
        /// <summary>
        /// la password non deve contenere spazi
        /// </summary>
        AccountSpaceCharacter


    }
}

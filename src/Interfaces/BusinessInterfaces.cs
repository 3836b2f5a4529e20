/*
 * Holds a random password generator and Italian mail subject and body templates for password
 * reset, registration confirmation and account deletion notices.
 */
using System.Security.Cryptography;

namespace recapweb.Interfaces
{
    public static class PasswordGenerator
    {
        /// <summary>
        /// Builds a 15-character password: a fixed '!' first, then ten characters from code points
        /// 65 to 122, then four digits. Every random character comes from the cryptographic
        /// RandomNumberGenerator.
        /// </summary>
        public static string Generate()
        {
            char[] chars = new char[15];
            chars[0] = '!';

            for (int i = 1; i < 11; i++)
            {
                // The upper bound of GetInt32 is exclusive, so the largest value is 122 ('z'). The
                // range also covers the six symbols between 'Z' and 'a', such as '[' and '_'.
                chars[i] = (char)RandomNumberGenerator.GetInt32(65, 123);
            }

            for (int i = 11; i < 15; i++)
            {
                // Code points 48 to 57 are the ASCII digits 0 to 9.
                chars[i] = (char)RandomNumberGenerator.GetInt32(48, 58);
            }

            return new string(chars);
        }
    }

    public static class MailTemplateMessage
    {
        /// <summary>
        /// {0} and {1} are composite-format placeholders for the user and the new password.
        /// </summary>
        public static string PasswordResetMessage = "Gentile utente {0}, \r\n La nuova password è {1}\r\n" +
                "Per ragioni di sicurezza ti inviatiamo a cambiarla al primo login.\r\n\r\n" +
                "Cordiali saluti,\r\nServizio clienti.";
        public static string PasswordResetSubject = "Password Reset from Jaldetro";
        public static string RegistrationConfirmationMessage = "Gentile utente {0},\r\n" +
                "Premi il link sottostante per confermare la tua registrazione: {1}\r\n\r\n" +
                "Cordiali saluti,\r\nServizio clienti.";
        public static string RegistrationConfirmationSubject = "Jaldetro conferma registrazione";

        public static string DeleteCustomerMessage = "Gentile utente {0},\r\n" +
                "il suo account e tutti i suoi contenuti saranno cancellati dopo 30 giorni.";
        public static string DeleteCustomerSubject = "Elimazione account {0}";
        /// <summary>
        /// The two reminder texts differ only in how the account can be restored. {1} fills the "in
        /// how long" slot of the sentence.
        /// </summary>
        public static string RemainderDeleteCustomerBaseMessage = "Gentile utente {0},\r\nil suo account e tutti i suoi contenuti saranno cancellati tra {1}, per ripristinare l'account basterà effettuare l'accesso con la propria utenza.";
        public static string RemainderDeleteCustomerCreatorMessage = "Gentile utente {0},\r\nil suo account e tutti i suoi contenuti saranno cancellati tra {1}, per ripristinare l'account bisognerà inviare una mail di richiesta autenticazione account.";
        public static string RemainderDeleteCustomerSubject = "Avviso elimazione account {0}";
    }
}

/*
 * Request and response shapes for login, registration, password change and logout, plus the
 * address and phone records that registration carries. outLoginData starts with a fresh
 * ServiceStatus, so a response is in the success state until a caller marks it otherwise. The
 * remaining types are plain property bags with no behaviour of their own.
 */
namespace recapweb.Interfaces
{
    /// <summary>
    /// Holds no data; only its empty constructor is defined.
    /// </summary>
    public class AuthenticationInterfaces
    {
        public AuthenticationInterfaces() { }
    }

    /// <summary>
    /// Login input. Its only constructor needs all three values, so no instance exists without them
    /// being passed in, though any of them may still be null.
    /// </summary>
    public class inLoginData
    {
        public inLoginData(string account, string password, string locale)
        {
            this.account = account;
            this.password = password;
            this.locale = locale;
        }
        public string account { get; set; }
        public string password { get; set; }
        public string locale { get; set; }
    }

    /// <summary>
    /// Login reply. Carries the outcome in ss next to the customer's identity, role, first-access
    /// flag and token.
    /// </summary>
    public class outLoginData
    {
        public ServiceStatus ss { get; set; }
        public ulong customerId { get; set; }
        public string smid { get; set; }
        public ulong roleId { get; set; }
        public string roleDescription { get; set; }
        public string name { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public int firstaccess { get; set; }
        public string token { get; set; }

        /// <summary>
        /// ss is built here, so callers can set an error on it without a null check.
        /// </summary>
        public outLoginData()
        {
            ss = new ServiceStatus();
        }
    }

    /// <summary>
    /// Registration input. The nullable members (lastname, description, addresses, mail,
    /// phonenumbers) may be left out, and the lists can arrive as null rather than empty.
    /// </summary>
    public class inRegistrationData
    {
        public string account { get; set; }
        public string password { get; set; }
        public string name { get; set; }
        public string? lastname { get; set; }
        public string? description { get; set; }
        public int status { get; set; }
        public ulong roleId { get; set; }
        public List<Addresses>? addresses { get; set; }
        public List<string>? mail { get; set; }
        public List<PhoneNumber>? phonenumbers { get; set; }
        public bool external { get; set; }
    }

    /// <summary>
    /// Adds its own id to the shared street, city, province, zip and country fields.
    /// </summary>
    public class Addresses : AddressesBase
    {
        public ulong addressId { get; set; }
        public Addresses() { }
    }

    public class AddressesBase
    {
        public string street { get; set; }
        public string city { get; set; }
        public string province { get; set; }
        public string zip { get; set; }
        public string country { get; set; }

        public AddressesBase() { }
    }
    /// <summary>
    /// type is one character, so a phone kind is stored as a single code rather than a string.
    /// </summary>
    public class PhoneNumber
    {
        public char type { get; set; }
        public string number { get; set; }
        public PhoneNumber() { }
    }

    /// <summary>
    /// Registration output: a numeric result, the new customer's id and a registration token.
    /// </summary>
    public class CustomerRegistrationResult
    {
        public ulong result { get; set; }
        public ulong customerId { get; set; }
        public string registrationtoken { get; set; }
        public CustomerRegistrationResult() { }
    }

    public class CustomerPrincipalMail
    {
        public string mail { get; set; }
        public CustomerPrincipalMail() { }
    }

    public class CustomerChangePassword
    {
        public string account { get; set; }
        public string oldpwd { get; set; }
        public string newpwd { get; set; }

    }

    /// <summary>
    /// Logout input. It names the customer and the device to be signed out.
    /// </summary>
    public class inLogout
    {
        public int customerId { get; set; }
        public string deviceId { get; set; }

    }

}

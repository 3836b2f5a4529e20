namespace recapweb.Models.DataBase
{
    /// <summary>
    ///     Mi occirre per rappresentare la relazione tra un utente che 
    ///     segue, un Hashtag con id Customer
    /// </summary>
    public class HashtagCustomerInfo
    {

        /// <summary>
        /// Hashtag followed by the customer.
        /// </summary>
        public ulong hashtagId { get; set; }
        public ulong customerId { get; set; }
    }
}

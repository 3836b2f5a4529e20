using System.Text.Json;

namespace recapweb.Models
{
    /// <summary>
    /// Body of the answer of the exception handler; ToString gives its JSON.
    /// </summary>
    public class ErrorDetails
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}

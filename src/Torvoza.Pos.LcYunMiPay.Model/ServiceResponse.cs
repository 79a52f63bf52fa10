/*
 * Shape of the back-office answer {code, message, result} to LcYunMi requests.
 */
namespace Torvoza.Pos.LcYunMiPay.Model
{
    public class ServiceResponse
    {
        public int code { get; set; }
        public string message { get; set; }
        public string result { get; set; }
    }
}

/*
 * Header of a LcYunMi request: CustomerID, MachineID and uuid, serialized under these names.
 */
namespace Torvoza.Pos.LcYunMiPay.Model
{
    public class RequestHead
    {
        public string CustomerID { get; set; }
        public string MachineID { get; set; }
        public string uuid { get; set; }
    }
}

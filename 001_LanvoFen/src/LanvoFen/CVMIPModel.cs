/*
 * One network address with its mask or prefix length and gateway.
 */
namespace LanvoFen
{
    public class CVMIPModel
    {
        public string IP { get; set; }
        public string Mask { get; set; }
        public string Gateway { get; set; }
    }
}

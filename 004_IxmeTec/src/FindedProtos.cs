/*
 * Holds one protocol name together with the IMEI reported for a match.
 */
namespace IxmeTec
{
    public class FindedProtos
    {
        public string Proto = "";
        public string IMEI = "";
    }
}

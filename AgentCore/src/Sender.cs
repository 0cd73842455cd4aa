/*
 * Sender identity fields of a message. Normalize, which Message.Normalize calls, passes each field
 * through Utils.NormalizeStr.
 */
namespace AgentCore
{
    using Newtonsoft.Json;

    public class Sender
    {
        public string Inn { get; set; }
        public string Ogrn { get; set; }
        public string Bik { get; set; }

        public string RegNum { get; set; }
        public string DivisionCode { get; set; }

        public void Normalize()
        {
            Inn = Utils.NormalizeStr(Inn);
            Ogrn = Utils.NormalizeStr(Ogrn);
            Bik = Utils.NormalizeStr(Bik);
            RegNum = Utils.NormalizeStr(RegNum);
            DivisionCode = Utils.NormalizeStr(DivisionCode);
        }
    }
}

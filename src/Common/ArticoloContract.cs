namespace TelnoVex.R1Engine.Common.Contracts.ERPData
{
    /// <summary>
    /// An article. Two instances with the same Codice are the same article.
    /// </summary>
    public class ArticoloContract
    {
        public string Codice { get; set; }
        public bool Novita { get; set; }

        public override bool Equals(object obj)
        {
            return obj is ArticoloContract other && string.Equals(Codice, other.Codice);
        }

        public override int GetHashCode()
        {
            return Codice == null ? 0 : Codice.GetHashCode();
        }
    }
}

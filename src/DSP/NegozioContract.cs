namespace TelnoVex.R1Engine.DSP.Contracts.Base
{
    /// <summary>
    /// The store the sale is made in; a promotion's store filter (Promozione.Negozi) matches its
    /// fields.
    /// </summary>
    public class NegozioContract
    {
        public string Codice { get; set; }
    }
}

using TelnoVex.R1Engine.Common.Contracts.ERPData;

namespace TelnoVex.R1Engine.PRM.Application
{
    /// <summary>
    /// Links a replacement line to the item it replaces, keeping the original's prices for the
    /// promotion.
    /// </summary>
    public class ArticoloSostitutivoItem
    {
        public int PromozioneID { get; set; }
        public string CodiceArticoloOriginale { get; set; }
        public string CodiceArticoloSostitutivo { get; set; }
        public ArticoloContract ArticoloOriginale { get; set; }
        /// <summary>
        /// Line number of the replacement in the sale, not of the original.
        /// </summary>
        public int NumeroRigaSostituto { get; set; }
        /// <summary>
        ///     Valore usato per applicare la promozione
        /// </summary>
        public decimal TotaleArticoloOriginale { get; set; }
        /// <summary>
        ///     Valore usato per applicare la promozione
        /// </summary>
        public decimal PrezzoUnitarioArticoloOriginale { get; set; }
        /// <summary>
        ///     Valore usato per applicare la promozione
        /// </summary>
        public decimal PrezzoListinoArticoloOriginale { get; set; }
    }
}

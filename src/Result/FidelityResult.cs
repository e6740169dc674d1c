/*
 * Holds the loyalty points one promotion awards on a sale, with a multiplier and flags for best
 * choice and for points on the document. Per-row amounts are kept as FidelityProdottoResult items.
 */
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Application.Result
{
    public class FidelityResult
    {
		public int PromozioneID { get; set; }
        public string CodicePromo { get; set; }
        public int ClusterId { get; set; }
        public ClusterPromozioneEnum Cluster { get; set; }
        public List<FidelityProdottoResult> Righe { get; set; }
        public bool BestChoice { get; set; }
        public decimal Punti { get; set; }
        public bool PuntiSuDocumento { get; set; }
        public decimal Moltiplicatore { get; set; }
        public FidelityResult()
        {
            // Righe starts empty, never null, so rows can be added right after construction.
            Righe = new List<FidelityProdottoResult>();
        }
    }
    public class FidelityProdottoResult
    {
        public int NumeroRiga { get; set; }
        public string CodiceArticolo { get; set; }
        public decimal Importo { get; set; }
    }
}

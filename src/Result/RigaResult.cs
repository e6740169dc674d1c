/*
 * Records what one promotion does to a single sale row, found by row number and article code: a
 * nullable discount value, percentage or sale price, a goods-discount flag, a total and a group.
 */
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Application.Result
{
    public class RigaResult
    {
		public int PromozioneID { get; set; }
        public string CodicePromo { get; set; }
        public int ClusterId { get; set; }
        public ClusterPromozioneEnum Cluster { get; set; }
        public int NumeroRiga { get; set; }
        public string CodiceArticolo { get; set; }
        public decimal? ScontoValore { get; set; }
        public decimal? ScontoPercentuale { get; set; }
        public decimal? PrezzoVendita { get; set; }
        public bool ScontoMerce { get; set; }
        public decimal Totale { get; set; }
        public int Gruppo { get; set; }
        /// <summary>
        /// Defaults to an empty string, so a row without a voucher never carries null here.
        /// </summary>
        public string CodiceBuono { get; set; } = "";
    }
}

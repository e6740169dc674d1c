/*
 * Describes a discount a promotion applies to the whole sale document, as a nullable value or
 * percentage, together with its promotion, cluster and voucher code.
 */
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Application.Result
{
    public class DocumentoResult
    {
		public int PromozioneID { get; set; }
        public string CodicePromo { get; set; }
        public int ClusterId { get; set; }
        public ClusterPromozioneEnum Cluster { get; set; }
        public decimal? ScontoValore { get; set; }
        public decimal? ScontoPercentuale { get; set; }
        public string CodiceBuono { get; set; }
    }
}

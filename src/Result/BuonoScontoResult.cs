/*
 * Carries one discount voucher issued by a promotion: its promotion and cluster, a discount as a
 * nullable value or percentage, the validity dates, and the minimum spend needed to use it.
 */
using System;

using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Application.Result
{
    public class BuonoScontoResult
    {
		public int PromozioneID { get; set; }
        public string CodicePromo { get; set; }
        public int ClusterId { get; set; }
        public ClusterPromozioneEnum Cluster { get; set; }
        public decimal? ScontoValore { get; set; }
        public decimal? ScontoPercentuale { get; set; }
        public DateTime DataInizioValidita { get; set; }
        public DateTime DataFineValidita { get; set; }
        public decimal MinimoSpesaUtilizzo { get; set; }
     }
}

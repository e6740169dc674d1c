/*
 * Describes a gift granted by a promotion: the target articles held in one string, the
 * contribution article and amount, the quantity, and the NoAltriOmaggi flag, with the promotion
 * and cluster identity.
 */
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Application.Result
{
    public class OmaggioResult
    {
		public int PromozioneID { get; set; }
        public string CodicePromo { get; set; }
        public int ClusterId { get; set; }
        public ClusterPromozioneEnum Cluster { get; set; }
        public string ArticoliTarget { get; set; }
        public string ArticoloContributo { get; set; }
        public decimal Contributo { get; set; }
        public decimal Qta { get; set; }
        public bool NoAltriOmaggi { get; set; }
    }
}

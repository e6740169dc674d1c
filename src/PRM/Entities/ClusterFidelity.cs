/*
 * Defines the two loyalty-point clusters. Fidelity scores the sale as a whole, and
 * FidelityProdotto scores the lines of its target articles; each has its own exclusion rows. Each
 * constructor stamps its own ClusterPromozioneEnum value, so the caller need not set Cluster. Both
 * implement IMinimoSpesa, which supplies the spend and piece thresholds.
 */
using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterFidelity
{
    /// <summary>
    /// Loyalty points on the sale: flat, per MultiploValore spent, or through a multiplier.
    /// </summary>
    public class Fidelity : ClusterEntityBase, IMinimoSpesa
    {
        public Fidelity()
        {
            Cluster = ClusterPromozioneEnum.Fidelity;
        }

        public decimal MinimoSpesa { get; set; }
        public decimal QtaMinimoPezzi { get; set; }
        public ICollection<FidelityArticoliEsclusi> ArticoliEsclusi { get; set; } = new List<FidelityArticoliEsclusi>();
        public bool EscludiNovita { get; set; }
        public decimal Punti { get; set; }
        /// <summary>
        /// Both optional modes are nullable, so unset reads as null rather than 0, unlike Punti,
        /// which defaults to 0.
        /// </summary>
        public decimal? MultiploValore { get; set; }
        public decimal? Moltiplicatore { get; set; }
    }

    /// <summary>
    /// Loyalty points for each line of the target articles.
    /// </summary>
    public class FidelityProdotto : ClusterEntityBase, IMinimoSpesa
    {
        public FidelityProdotto()
        {
            Cluster = ClusterPromozioneEnum.FidelityProdotto;
        }

        public decimal MinimoSpesa { get; set; }
        public decimal QtaMinimoPezzi { get; set; }
        public string ArticoliTarget { get; set; }
        public ICollection<FidelityProdottoArticoliEsclusi> ArticoliEsclusi { get; set; } = new List<FidelityProdottoArticoliEsclusi>();
        public bool EscludiNovita { get; set; }
        public decimal QtaMinimoTarget { get; set; }
        /// <summary>
        /// Target bounds exist only on the product cluster, since Fidelity has no target articles
        /// to count.
        /// </summary>
        public decimal QtaMassimoTarget { get; set; }
        public decimal Punti { get; set; }
        /// <summary>
        /// Nullable like the Fidelity multiplier; this cluster has no MultiploValore, so there is
        /// no per-amount mode.
        /// </summary>
        public decimal? Moltiplicatore { get; set; }
    }

    public class FidelityArticoliEsclusi
    {
        public string ArticoliEsclusi { get; set; }
    }

    public class FidelityProdottoArticoliEsclusi
    {
        public string ArticoliEsclusi { get; set; }
    }
}

using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterCombinate
{
    /// <summary>
    /// A bundle: one set of every target group (CombinataRighe) sold for Importo, or with
    /// ScontoPercentuale off, repeated up to QtaMassimoTarget times.
    /// </summary>
    public class Combinata : ClusterEntityBase, IMinimoSpesa
    {
        public Combinata()
        {
            Cluster = ClusterPromozioneEnum.Combinata;
        }

        public decimal MinimoSpesa { get; set; }
        public decimal QtaMinimoPezzi { get; set; }
        public decimal QtaMassimoTarget { get; set; }
        public string ArticoliCondizione { get; set; }
        public decimal QtaMinimoCondizione { get; set; }
        public decimal Importo { get; set; }
        public decimal ScontoPercentuale { get; set; }
        public ICollection<CombinataArticoliTarget> CombinataRighe { get; set; } = new List<CombinataArticoliTarget>();
    }

    /// <summary>
    /// One target group of a bundle: its article filter, pieces per set and, optionally, its own
    /// share of the bundle amount.
    /// </summary>
    public class CombinataArticoliTarget
    {
        public string ArticoliTarget { get; set; }
        public decimal Qta { get; set; }
        public decimal Importo { get; set; }
    }
}

using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterPrezzi
{
    /// <summary>
    /// A fixed selling price on the target articles, or goods discount (ScontoMerce: QtaScontoMerce
    /// pieces free, in groups of Multipli).
    /// </summary>
    public class Prezzo : ClusterEntityBase, IMinimoSpesa
    {
        public Prezzo()
        {
            Cluster = ClusterPromozioneEnum.Prezzo;
        }

        public decimal MinimoSpesa { get; set; }
        public decimal QtaMinimoPezzi { get; set; }
        public RegolaOrdinamentoArticoliEnum? RegolaOrdinamento { get; set; }
        public string ArticoliTarget { get; set; }
        public string ArticoliCondizione { get; set; }
        public decimal QtaMinimoCondizione { get; set; }
        public ICollection<PrezzoArticoliEsclusi> ArticoliEsclusi { get; set; } = new List<PrezzoArticoliEsclusi>();
        public bool EscludiNovita { get; set; }
        public decimal QtaMinimoTarget { get; set; }
        public decimal QtaMassimoTarget { get; set; }
        public int Multipli { get; set; }
        public int LimiteMaxApplicabilita { get; set; }
        public bool ScontoMerce { get; set; }
        public int QtaScontoMerce { get; set; }
        public decimal PrezzoVendita { get; set; }
        public ICollection<PrezzoRiga> PrezzoRighe { get; set; } = new List<PrezzoRiga>();
    }

    /// <summary>
    /// Selling price of one article, in place of the cluster's own.
    /// </summary>
    public class PrezzoRiga
    {
        public string ExtCodiceArticolo { get; set; }
        public decimal PrezzoVendita { get; set; }
    }

    public class PrezzoArticoliEsclusi
    {
        public string ArticoliEsclusi { get; set; }
    }
}

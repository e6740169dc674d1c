using System.Collections.Generic;
using TelnoVex.R1Engine.Enums.Promozioni;

namespace TelnoVex.R1Engine.PRM.Entities.ClusterSconti
{
    /// <summary>
    /// A line discount, by percentage or value, on the target articles (JSON filters), or on the
    /// total when ApplicaSuTotale is set.
    /// </summary>
    public class Sconto : ClusterEntityBase, IMinimoSpesa
    {
        public Sconto()
        {
            Cluster = ClusterPromozioneEnum.Sconti;
        }

        public decimal MinimoSpesa { get; set; }
        public decimal QtaMinimoPezzi { get; set; }
        public decimal ScontoValore { get; set; }
        public decimal ScontoPercentuale { get; set; }
        public bool ApplicaSuTotale { get; set; }
        public RegolaApplicazioneValoreEnum RegolaApplicazione { get; set; }
        public RegolaOrdinamentoArticoliEnum? RegolaOrdinamento { get; set; }
        public string ArticoliTarget { get; set; }
        public string ArticoliCondizione { get; set; }
        public decimal QtaMinimoCondizione { get; set; }
        public ICollection<ScontoArticoliEsclusi> ArticoliEsclusi { get; set; } = new List<ScontoArticoliEsclusi>();
        public bool EscludiNovita { get; set; }
        public decimal QtaMinimoTarget { get; set; }
        public decimal QtaMassimoTarget { get; set; }
        public decimal ImportoMassimo { get; set; }
        public int Multipli { get; set; }
        public int LimiteMaxApplicabilita { get; set; }
        public ICollection<ScontoRiga> ScontoRighe { get; set; } = new List<ScontoRiga>();
        public ICollection<ScontoProgressivoRiga> ScontoProgressivoRighe { get; set; } = new List<ScontoProgressivoRiga>();
    }

    /// <summary>
    /// Discount of one article, in place of the cluster's own.
    /// </summary>
    public class ScontoRiga
    {
        public string ExtCodiceArticolo { get; set; }
        public decimal ScontoValore { get; set; }
        public decimal ScontoPercentuale { get; set; }
    }

    /// <summary>
    /// One tier of a progressive discount, in NumeroRiga order.
    /// </summary>
    public class ScontoProgressivoRiga
    {
        public int NumeroRiga { get; set; }
        public decimal ScontoPercentuale { get; set; }
    }

    public class ScontoArticoliEsclusi
    {
        public string ArticoliEsclusi { get; set; }
    }
}
